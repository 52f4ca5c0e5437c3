/*
 * A point in projection coordinates, X easting and Y northing, fixed once constructed.
 */
namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class TerPoint
    {
        public double X { get; private set; }
        public double Y { get; private set; }

        public TerPoint(double X, double Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }
}

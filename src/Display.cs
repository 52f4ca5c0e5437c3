/*
 * Holds the width and height of a display, which the tile factory uses when choosing which tiles
 * cover a rectangle.
 */
namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class Display
    {
        public int Width;
        public int Height;

        public Display(int Width, int Height)
        {
            this.Width = Width;
            this.Height = Height;
        }
    }
}

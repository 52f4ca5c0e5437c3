/*
 * Describes a rectangle by its lower-left and upper-right corners, and refuses any pair of corners
 * that would give a zero or negative width or height.
 */
using System;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    
    public class TerRect
    {
        public TerPoint LL { get; private set; }
        public TerPoint UR { get; private set; }

        public TerRect(TerPoint LL, TerPoint UR)
        {
            this.LL = LL;
            this.UR = UR;

            // Equal coordinates are rejected as well, so any rectangle that is constructed has a
            // strictly positive Width and Height.
            if(UR.X <= LL.X || LL.Y >= UR.Y)
            {
                string err = String.Format("Coordinates of lower left and upper right points are not valid for rectangle LL=({0},{1})  UR=({2},{3})", LL.X, LL.Y, UR.X, UR.Y);
                throw new Exception(err);
            }
        }

        public double Width
        {
            get { return UR.X - LL.X; }
        }
        public double Height
        {
            get { return UR.Y - LL.Y; }
        }
    }
}

/*
 * A map display's part: tiles of a view in UTM zone 32N on WGS 1984, merged into one PNG.
 * Usage: Example.exe CACHE_FOLDER OUTPUT.png
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using LANNOLOR.UI.GoogleMap.TiledTerrace;

namespace Example
{
    /// <summary>
    /// Fetches the rectified tiles of a UTM view into the cache folder given as the first argument
    /// and stitches them into one PNG at the path given as the second.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// This well-known text is the factory's projection string, so tile rectangles and the view
        /// below are in its metres.
        /// </summary>
        const string Utm32N = "PROJCS[\"WGS_1984_UTM_Zone_32N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",9],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0],UNIT[\"Meter\",1]]";

        static void Main(string[] args)
        {
            var factory = new RectifiedGoogleMapTileFactory(Utm32N, args[0], "example");
            var terrace = new TiledTerrace(args[0], factory);

            // About 20 x 15 km around 10.2°E 56.15°N
            var view = new TerRect(new TerPoint(564500, 6215900), new TerPoint(584500, 6230900));
            // The terrace picks the zoom from the view's size against the 1024 x 768 display.
            // Tiles whose image could not be made are still listed, with ImageOk false.
            List<Tile> tiles = terrace.GetTiles(view, new Display(1024, 768));
            foreach (Tile tile in tiles)
            {
                Console.WriteLine("Tile {0}: ImageOk {1}", tile, tile.ImageOk);
            }

            int ixMin, ixMax, iyMin, iyMax;
            // MergeTiles stitches the tiles into one bitmap and reports, through the out
            // arguments, the tile index range it spans. The using block disposes the bitmap once
            // it is saved.
            using (Bitmap merged = factory.MergeTiles(tiles, out ixMin, out ixMax, out iyMin, out iyMax))
            {
                merged.Save(args[1], ImageFormat.Png);
            }
            Console.WriteLine("Wrote {0}", args[1]);
        }
    }
}

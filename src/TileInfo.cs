/*
 * Identifies a tile by its type, column, row and zoom level, and builds from these both the key
 * used to hold it in memory and the file name used to store it on disk.
 */
using System;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class TileInfo
    {
        public static string TileFileExtension
        {
            get { return ".tile"; }
        }

        public TileInfo(object tileType, int ix, int iy, int zoomLevel)
        {
            this.ix = ix;
            this.iy = iy;
            this.zoomLevel = zoomLevel;
            this.tileType = tileType;
        }

        public int ix { get; private set; }
        public int iy { get; private set; }
        public int zoomLevel { get; private set; }
        public object tileType { get; private set; }

        public string TileFilename
        {
            // For a tileType whose text is road, with ix=3, iy=5 and zoomLevel=2, this gives
            // road_3_5_2.tile; the same extension drives the cleanup filter in TiledTerrace.
            get { return String.Format("{0}_{1}_{2}_{3}{4}", tileType, ix, iy, zoomLevel, TileFileExtension); }
        }

        public override string ToString()
        {
            // TiledTerrace uses this as its memory key, so two TileInfo instances with equal parts
            // and the same tileType text share one tile in memory.
            return String.Format("{0},{1},{2},{3}", tileType, ix, iy, zoomLevel);
        }
    }
}

/*
 * Describes a block of tile indices at one zoom level and expands it into one TileInfo per tile,
 * row by row. A zoom level of int.MinValue marks a crop with no tiles.
 */
using System;
using System.Collections.Generic;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class TerTileCrop
    {
        public int ixLL { get; private set; } // index of the lower left tile
        public int ixUR { get; private set; } // index of the upper right tile
        public int iyLL { get; private set; } // index of the lower left tile
        public int iyUR { get; private set; } // index of the upper right tile
        public int zoomLevel { get; private set; }
        public object tileType { get; private set; }

        public TerTileCrop(object tileType, int ixLL, int iyLL, int ixUR, int iyUR, int zoomLevel)
        {
            this.ixLL = ixLL;
            this.iyLL = iyLL;
            this.ixUR = ixUR;
            this.iyUR = iyUR;
            this.zoomLevel = zoomLevel;
            this.tileType = tileType;
        }

        public List<TileInfo> TileInfoList
        {
            get
            {
                // A crop whose zoom level is int.MinValue yields an empty list without its bounds
                // being checked.
                if(zoomLevel == int.MinValue)
                {
                    return new List<TileInfo>();
                }

                // Equal bounds pass, so a single row or column is allowed; only reversed bounds
                // throw.
                if(ixLL > ixUR || iyLL > iyUR)
                {
                    throw new Exception("Index error in TileInforList");
                }

                List<TileInfo> list = new List<TileInfo>();

                // Rows run from iyUR down to iyLL, and columns run left to right, so for ixLL=0,
                // ixUR=1, iyLL=0, iyUR=1 the order is (0,1),(1,1),(0,0),(1,0).
                for(int iy = iyUR; iy >= iyLL; iy--)
                {
                    for(int ix = ixLL; ix <= ixUR; ix++)
                    {
                        list.Add(new TileInfo(tileType, ix, iy, zoomLevel));
                    }
                }

                return list;
            }
        }
    }
}

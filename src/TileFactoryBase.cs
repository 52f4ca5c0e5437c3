/*
 * Turns tile indices at a zoom level into rectangles in the factory's projection, and turns a view
 * rectangle back into a range of tile indices. It also stitches a set of tiles into one bitmap.
 * Setting ProjectionString picks metres on a grid scaled to the equator length for projected
 * systems, or degrees for geographic ones, fixes the grid origin, and empties the attached
 * terrace's tiles held in memory. The width and height helpers feed GetTileCenter, GetTileRect and
 * CreateTerTileCrop, so all three share the same origin and image size. Subclasses supply the tile
 * type and build each tile in CreateNewTile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public abstract class TileFactoryBase
    {
        /// <summary>
        /// Equatorial radius in metres; PERIMETER, about 40075016.69 m, is the full width of the
        /// zoom-0 grid in projected mode.
        /// </summary>
        public const double RADIUS = 6378137;
        public const double PERIMETER = 2 * Math.PI * RADIUS;
        protected TiledTerrace _terrace = null;
        /// <summary>
        /// Pixel size of one tile; tile extents scale by size/256, so 512 gives twice the ground
        /// extent of a 256-pixel tile at the same zoom.
        /// </summary>
        public int _imageSizeX { get; set; }
        public int _imageSizeY { get; set; }
        private string _projectionString;
        private string _shortProjName;
        private bool _isMapProjection;
        /// <summary>
        /// Lower-left corner of tile (0,0) in projection units; every tile rectangle is offset from
        /// this point.
        /// </summary>
        private double _OriginTerraceX = 0.0;
        private double _OriginTerraceY = 0.0;

        public virtual string ProjectionString
        {
            get
            {
                return _projectionString;
            }
            set
            {
                // The short name and the geographic flag are set before the origin is computed,
                // because the branch below depends on the flag.
                _projectionString = value;
                _shortProjName = LANNOLOR.Projections.MapProjection.ProjectionShortName(_projectionString);
                _isMapProjection = !LANNOLOR.Projections.MapProjection.IsGeographical(_projectionString);

                // For projected systems the origin comes back as a geographic point and must be
                // projected into metres; for geographic systems it is used as is.
                if (_isMapProjection)
                {
                    double x, y;

                    // First find Latitude/longitude for structure
                    LANNOLOR.Projections.MapProjection.ProjectionOrigin(_projectionString, out x, out y);

                    LANNOLOR.Projections.MapProjection structProj = new LANNOLOR.Projections.MapProjection(_projectionString, true);
                    structProj.Geo2Proj(x, y, out _OriginTerraceX, out _OriginTerraceY);
                }
                else
                {
                    LANNOLOR.Projections.MapProjection.ProjectionOrigin(_projectionString, out _OriginTerraceX, out _OriginTerraceY);
                }

                // Cached tiles were laid out on the old grid and origin, so they are dropped
                // whenever the projection changes.
                if (_terrace != null)
                {
                    _terrace.ClearTilesInMemory();
                }
            }
        }

        public string GetShortProjName()
        {
            return _shortProjName;
        }

        public void SetTileTerrace(TiledTerrace terrace)
        {
            _terrace = terrace;
        }

        /// <summary>
        /// Example: projected, zoom 2, 512-pixel tiles gives 40075016.69 / 4 * 2 = 20037508.34 m;
        /// geographic gives 360 / 4 * 2 = 180 degrees.
        /// </summary>
        public double GetTileWidth(int zoomLevel)
        {
            double upscale = _imageSizeX / 256.0;

            if (_isMapProjection)
            {
                return PERIMETER / Math.Pow(2, zoomLevel) * upscale;
            }
            else
            {
                return 360.0 / Math.Pow(2, zoomLevel) * upscale;
            }
        }

        /// <summary>
        /// Ground size of one pixel; for the zoom 2, 512-pixel projected case this is 20037508.34 /
        /// 512, about 39135.76 m.
        /// </summary>
        public double GetPixelWidth(int zoomLevel)
        {
            return GetTileWidth(zoomLevel) / _imageSizeX;
        }

        public double GetTileHeight(int zoomLevel)
        {
            double upscale = _imageSizeY / 256.0;

            if (_isMapProjection)
            {
                return PERIMETER / Math.Pow(2, zoomLevel) * upscale;
            }
            else
            {
                // Geographic tiles use 180 degrees, so at zoom 0 with 256 pixels a tile spans 360
                // by 180 degrees.
                return 180.0 / Math.Pow(2, zoomLevel) * upscale;
            }
        }

        public double GetPixelHeight(int zoomLevel)
        {
            return GetTileHeight(zoomLevel) / _imageSizeY;
        }

        /// <summary>
        /// Centre is origin + (index + 0.5) * size; with dx = 100 and ix = 1 this gives originX +
        /// 150.
        /// </summary>
        public TerPoint GetTileCenter(TileInfo tileInfo)
        {
            double dx = GetTileWidth(tileInfo.zoomLevel);
            double dy = GetTileHeight(tileInfo.zoomLevel);

            return new TerPoint((dx * (tileInfo.ix + 0.5)) + _OriginTerraceX, (dy * (tileInfo.iy + 0.5)) + _OriginTerraceY);
        }

        /// <summary>
        /// iy grows with Y, so tile iy+1 lies directly above tile iy in projection units.
        /// </summary>
        public TerRect GetTileRect(TileInfo tileInfo)
        {
            double dx = GetTileWidth(tileInfo.zoomLevel);
            double dy = GetTileHeight(tileInfo.zoomLevel);

            TerPoint ll = new TerPoint((dx * tileInfo.ix) + _OriginTerraceX, (dy * tileInfo.iy) + _OriginTerraceY);
            TerPoint ur = new TerPoint((dx * (tileInfo.ix + 1)) + _OriginTerraceX, (dy * (tileInfo.iy + 1)) + _OriginTerraceY);

            return new TerRect(ll, ur);
        }

        /// <summary>
        /// Chooses a zoom level for the view, then floors each corner's offset from the origin to
        /// get an inclusive index range. With origin 0 and dx = 100, LL.X = -50 and UR.X = 250 give
        /// columns -1 to 2. Flooring, rather than truncating, keeps -0.5 at column -1.
        /// </summary>
        public TerTileCrop CreateTerTileCrop(TerRect rect, Display display)
        {
            try
            {
                int zoomSelected = GetZoomLevel(rect, display, _isMapProjection);

                double dx = GetTileWidth(zoomSelected);
                double dy = GetTileHeight(zoomSelected);

                int incrX1 = Convert.ToInt32(Math.Floor((rect.LL.X - _OriginTerraceX) / dx));
                int incrX2 = Convert.ToInt32(Math.Floor((rect.UR.X - _OriginTerraceX) / dx));
                int incrY1 = Convert.ToInt32(Math.Floor((rect.LL.Y - _OriginTerraceY) / dy));
                int incrY2 = Convert.ToInt32(Math.Floor((rect.UR.Y - _OriginTerraceY) / dy));

                return new TerTileCrop(GetTileType(), incrX1, incrY1, incrX2, incrY2, zoomSelected);
            }
            catch
            {
                // Any exception yields an empty crop marked with Int32.MinValue, the same zoom
                // marker GetZoomLevel returns for an unusable view.
                return new TerTileCrop(GetTileType(), 0, 0, 0, 0, Int32.MinValue);
            }
        }

        /// <summary>
        /// Throws on a null or empty list. The pixel size of one tile is taken from the first tile,
        /// so all tiles must match it. The bitmap covers the bounding index range, and index
        /// positions with no tile keep the AppWorkspace fill. The out bounds let the caller place
        /// the mosaic in projection units, and the caller owns the returned bitmap.
        /// </summary>
        public Bitmap MergeTiles(List<Tile> tileList, out int ixMin, out int ixMax, out int iyMin, out int iyMax)
        {
            if (tileList == null || tileList.Count == 0)
            {
                throw new Exception("Cannot merge tiles. List is empty");
            }

            ixMin = Int32.MaxValue;
            ixMax = Int32.MinValue;
            iyMin = Int32.MaxValue;
            iyMax = Int32.MinValue;

            foreach (Tile tile in tileList)
            {
                ixMin = Math.Min(tile.TileInfo.ix, ixMin);
                ixMax = Math.Max(tile.TileInfo.ix, ixMax);
                iyMin = Math.Min(tile.TileInfo.iy, iyMin);
                iyMax = Math.Max(tile.TileInfo.iy, iyMax);
            }

            int tileXSize = tileList.First().Image.Width;
            int tileYSize = tileList.First().Image.Height;
            int widthRender = tileXSize * (ixMax - ixMin + 1);
            int heightRender = tileYSize * (iyMax - iyMin + 1);
            Bitmap bmpRender = new Bitmap(widthRender, heightRender);
            Graphics graphics = Graphics.FromImage(bmpRender);
            graphics.Clear(SystemColors.AppWorkspace);

            foreach (Tile tile in tileList)
            {
                int x = tileXSize * (tile.TileInfo.ix - ixMin);
                // Bitmap rows grow downward while iy grows upward, so rows are flipped: with iyMin
                // 3 and iyMax 4, tile iy 4 goes to y 0 and tile iy 3 goes to y 512.
                int y = tileYSize * (iyMax - tile.TileInfo.iy);
                graphics.DrawImage(tile.Image, new Point(x, y));
            }
            graphics.Dispose();
            return bmpRender;
        }

        /// <summary>
        /// The view covers a fraction of the world on each axis; a zoom is found per axis and the
        /// smaller one is used so that both axes fit. The result is capped at 21.
        /// </summary>
        public static int GetZoomLevel(TerRect rect, Display display, bool isMapProjection)
        {
            double fractionX = isMapProjection ? rect.Width / PERIMETER : rect.Width / 360.0;
            double fractionY = isMapProjection ? rect.Height / PERIMETER : rect.Height / 180.0;

            int zoomY = zoom(display.Height, 256, fractionY);
            int zoomX = zoom(display.Width, 256, fractionX);

            int minZoom = Math.Min(zoomY, zoomX);

            if (minZoom < 1)
            {
                return Int32.MinValue;
            }

            return Math.Min(minZoom, 21);
        }

        /// <summary>
        /// Picks the smallest z with fraction * worldPx * 2^z &gt;= mapPx, so the rectangle gets at
        /// least mapPx pixels. Example: mapPx 512, worldPx 256, fraction 0.01 gives log2(200) of
        /// about 7.64, rounded up to 8; fraction 1/64 gives exactly 7. Results below 4 are raised
        /// to 4. A zero fraction makes log infinite, and Convert.ToInt32 then throws
        /// OverflowException.
        /// </summary>
        public static int zoom(int mapPx, int worldPx, double fraction)
        {
            double mapPixel = mapPx;
            double worldPixel = worldPx;

            double log = Math.Log((mapPixel / worldPixel) / fraction) / Math.Log(2);
            double ceil = Math.Floor(log);

            // Rounds up, unless log is within 1e-6 of the integer below it; this keeps exact
            // powers of two from being pushed one level higher by rounding noise.
            if ((log - ceil) > 0.000001)
            {
                ceil++;
            }

            if (ceil < 4)
            {
                ceil = 4;
            }

            return Convert.ToInt32(ceil);
        }

        public abstract object GetTileType();
        public abstract Tile CreateNewTile(TileInfo tileInfo);
    }
}

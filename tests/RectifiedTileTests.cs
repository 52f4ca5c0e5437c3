/*
 * Builds UTM tiles through the library against the local static map server and checks their pixels
 * against the checkerboard it draws at each pixel's longitude and latitude. The tests cover
 * placement on the map, blank tiles where the projection fails or no web tile arrives, the effect
 * of changing the projection or the inner map type, and agreement between the engine's two bitmap
 * conversions. Each test caches under its own fresh root and routes requests to that server by way
 * of StandInTest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using LANNOLOR.Projections;
using Xunit;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace.Tests
{
    public class RectifiedTileTests : StandInTest
    {
        // About 6 x 6 km of UTM 32N around 10.2°E 56.15°N
        static readonly TerRect View = new TerRect(new TerPoint(571500, 6220400), new TerPoint(577500, 6226400));

        /// <summary>
        /// Pixel (i, j) of a rectified tile lies at LL + ((i + 0.5) dx, (511 - j + 0.5) dy) in the
        /// tile's projection and shows the stand-in's checkerboard there, at the inner terrace's zoom.
        /// </summary>
        static void AssertRectified(RectifiedGoogleMapTileFactory factory, Tile tile, string wkt, string maptype)
        {
            // Used only to turn each tile pixel's projected centre into longitude and latitude.
            var projection = new MapProjection(wkt, true);
            TerRect rect = factory.GetTileRect(tile.TileInfo);
            double dx = factory.GetPixelWidth(tile.TileInfo.zoomLevel);
            double dy = factory.GetPixelHeight(tile.TileInfo.zoomLevel);
            // The server's cell size halves with each zoom, so the expected colour needs the zoom
            // of the web tiles behind this tile. That zoom comes from asking the inner terrace for
            // the tiles of the tile's web mercator box at 512 x 512.
            TerRect webRect = new ReprojectorEngine(wkt).InvConvert(rect, 3);
            int innerZoom = factory.GoogleTerrace.GetTilesInfo(webRect, new Display(512, 512))[0].zoomLevel;

            Helpers.AssertCheckerboard((Bitmap)tile.Image, (i, j) =>
            {
                double lon, lat;
                // Rows run top down: j = 0 is centred 511.5 dy above LL.Y, and j = 511 only 0.5 dy
                // above it.
                projection.Proj2Geo(rect.LL.X + (i + 0.5) * dx, rect.LL.Y + (511 - j + 0.5) * dy, out lon, out lat);
                return new[] { lon, lat };
            }, innerZoom, maptype);
        }

        [Fact]
        public void RectifiedTilesShowTheWebMapAtTheRightPlaces()
        {
            var factory = new RectifiedGoogleMapTileFactory(Helpers.Utm32N, _root, "test");
            var terrace = new TiledTerrace(_root, factory);
            // The display is 256 x 256, yet each tile below is 512 x 512 pixels.
            List<Tile> tiles = terrace.GetTiles(View, new Display(256, 256));

            Assert.NotEmpty(tiles);
            foreach (Tile tile in tiles)
            {
                Assert.True(tile.ImageOk);
                Assert.Equal(new Size(512, 512), tile.Image.Size);
                // The inner map type is left unset, so the web tiles are requested as satellite.
                AssertRectified(factory, tile, Helpers.Utm32N, "satellite");
            }
            // the mosaic behind a tile has more than one row of web tiles
            TerRect webRect = new ReprojectorEngine(Helpers.Utm32N).InvConvert(factory.GetTileRect(tiles[0].TileInfo), 3);
            // Counts the distinct iy among the web tiles for the first tile's box.
            Assert.True(factory.GoogleTerrace.GetTilesInfo(webRect, new Display(512, 512)).Select(t => t.iy).Distinct().Count() > 1);
        }

        [Fact]
        public void TilesThatCantBeMappedOrLackASourceTileAreNotOk()
        {
            var factory = new RectifiedGoogleMapTileFactory(Helpers.Utm32N, _root, "test");
            var terrace = new TiledTerrace(_root, factory);
            object type = factory.GetTileType();

            // far east of the zone the inverse projection gives NaN; past the pole it throws
            foreach (Tile blank in new[] { terrace.GetTile(new TileInfo(type, 6, 0, 4)), terrace.GetTile(new TileInfo(type, 0, 2, 4)) })
            {
                Assert.False(blank.ImageOk);
                // Such a tile still has an image, and its centre pixel is transparent black, ARGB
                // 0.
                Assert.Equal(Color.FromArgb(0), ((Bitmap)blank.Image).GetPixel(256, 256));
            }

            // Nothing listens on a freshly freed port, so web tile requests fail. Dispose points
            // the proxy back at the map server.
            Helpers.UseProxy(Helpers.FreePort());
            Assert.False(terrace.GetTiles(View, new Display(256, 256))[0].ImageOk);
        }

        [Fact]
        public void ANewProjectionRebuildsTheEngineAndEmptiesMemoryAndTheTypeFollowsTheInnerMapType()
        {
            var factory = new RectifiedGoogleMapTileFactory(Helpers.Utm32N, _root, "test");
            var terrace = new TiledTerrace(_root, factory);
            Tile tile = terrace.GetTiles(View, new Display(256, 256))[0];
            // Tiles that GetTiles makes are kept in memory, so the same object comes back.
            Assert.Same(tile, terrace.GetTile_FromMemory(tile.TileInfo));

            // A UTM 33N string, made by renaming the zone and moving the central meridian from 9
            // to 15.
            string utm33N = Helpers.Utm32N.Replace("32N", "33N").Replace("\"Central_Meridian\",9", "\"Central_Meridian\",15");
            factory.ProjectionString = utm33N;
            // Setting the projection empties the memory of tiles made under the old one.
            Assert.Null(terrace.GetTile_FromMemory(tile.TileInfo));

            ((GoogleMapTileFactory)factory.GoogleTerrace.TileFactory).GoogleMapsMapType = GoogleMapTileFactory.GoogleMapsMapTypeEnum.Hybrid;
            TerPoint centre = new ReprojectorEngine(utm33N).Convert(new TerPoint(1135458.8, 7588334.5));
            // A 6 km square around that point, in the new zone's metres.
            Tile hybrid = terrace.GetTiles(new TerRect(new TerPoint(centre.X - 3000, centre.Y - 3000), new TerPoint(centre.X + 3000, centre.Y + 3000)), new Display(256, 256))[0];
            // The rectified tile's type takes the inner map type's name.
            Assert.Equal("Hybrid", hybrid.TileInfo.tileType);
            // Checks the pixels in UTM 33N and in the server's hybrid colours.
            AssertRectified(factory, hybrid, utm33N, "hybrid");
        }

        [Fact]
        public void SimpleConversionGivesTheSamePictureAsTheGridReprojector()
        {
            var factory = new RectifiedGoogleMapTileFactory(Helpers.Utm32N, _root, "test");
            // The first tile of the View crop; its rectangle and pixel sizes are the target of
            // both conversions.
            TileInfo info = factory.CreateTerTileCrop(View, new Display(256, 256)).TileInfoList[0];
            TerRect rect = factory.GetTileRect(info);
            var engine = new ReprojectorEngine(Helpers.Utm32N);
            List<Tile> web = factory.GoogleTerrace.GetTiles(engine.InvConvert(rect, 3), new Display(512, 512));
            int ixMin, ixMax, iyMin, iyMax;
            // The mosaic of those web tiles; ixMin and iyMin name its lower-left tile.
            Bitmap mosaic = factory.MergeTiles(web, out ixMin, out ixMax, out iyMin, out iyMax);
            TileFactoryBase inner = factory.GoogleTerrace.TileFactory;
            int zoom = web[0].TileInfo.zoomLevel;
            // The lower-left corner of that tile is the mosaic's lower-left corner in web
            // mercator, and it is passed to both conversions as the source origin.
            TerPoint lowerLeft = inner.GetTileRect(new TileInfo(web[0].TileInfo.tileType, ixMin, iyMin, zoom)).LL;

            // Both conversions get the same arguments: the source bitmap with its lower-left
            // corner and pixel sizes, then the target's lower-left corner, its 512 x 512 size and
            // its pixel sizes.
            Bitmap simple = engine.Convert_Simple(mosaic, lowerLeft, inner.GetPixelWidth(zoom), inner.GetPixelHeight(zoom),
                rect.LL, 512, 512, factory.GetPixelWidth(info.zoomLevel), factory.GetPixelHeight(info.zoomLevel));
            Bitmap grid = engine.Convert_MANGLER_2_STEP_PROJ(mosaic, lowerLeft, inner.GetPixelWidth(zoom), inner.GetPixelHeight(zoom),
                rect.LL, 512, 512, factory.GetPixelWidth(info.zoomLevel), factory.GetPixelHeight(info.zoomLevel));

            int differing = 0;
            for (int j = 0; j < 512; j++)
            {
                for (int i = 0; i < 512; i++)
                {
                    // Only RGB is compared, since the mask drops the alpha byte.
                    if ((simple.GetPixel(i, j).ToArgb() & 0xFFFFFF) != (grid.GetPixel(i, j).ToArgb() & 0xFFFFFF)) differing++;
                }
            }
            // At most 2621 of the 262144 pixels may differ.
            Assert.InRange(differing, 0, 512 * 512 / 100);
        }
    }
}

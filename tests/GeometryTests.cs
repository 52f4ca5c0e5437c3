/*
 * Checks the tile geometry: rectangles and centres taken from tile indices and anchored at the
 * projection's origin, the tiles a view's crop lists and the zoom it picks, the zoom rule's
 * rounding and limits, and the refusal of malformed rectangles. It also checks the engine's round
 * trip between web mercator and UTM 32N.
 */
using System;
using LANNOLOR.Projections;
using Xunit;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace.Tests
{
    public class GeometryTests
    {
        readonly GoogleMapTileFactory _web = new GoogleMapTileFactory("test");

        [Fact]
        public void TileRectAndCentreFollowTheGridAndItsOrigin()
        {
            // zoom 2, 512-pixel tiles: a quarter of the world's width, times two
            TerRect rect = _web.GetTileRect(new TileInfo("t", 1, -1, 2));
            // A 512-pixel tile at zoom 2 spans 40075016.69 / 4 × 2 = 20037508.34 m, and its
            // lower-left corner is its indices times that from (0, 0). So ix 1 runs from
            // 20037508.34 to 40075016.69, and iy -1 runs from -20037508.34 to 0.
            Assert.Equal(20037508.34, rect.LL.X, 2);
            Assert.Equal(-20037508.34, rect.LL.Y, 2);
            Assert.Equal(40075016.69, rect.UR.X, 2);
            Assert.Equal(0, rect.UR.Y, 2);

            // UTM 32N: the origin is the central meridian 9°E on the equator, 500000 m east
            var utm = new RectifiedGoogleMapTileFactory(Helpers.Utm32N, Helpers.NewRoot(), "test");
            TerPoint centre = utm.GetTileCenter(new TileInfo("t", 0, 1, 2));
            // The centre is the origin plus (index + 0.5) tile widths: X is 500000 + 0.5 ×
            // 20037508.34, and Y is 0 + 1.5 × 20037508.34 = 30056262.51.
            Assert.Equal(500000 + 10018754.17, centre.X, 2);
            Assert.Equal(30056262.51, centre.Y, 2);
            Assert.Equal("WGS_1984_UTM_Zone_32N", utm.GetShortProjName());
        }

        [Fact]
        public void CropOfAViewAcrossTheOriginFloorsNegativeIndices()
        {
            // 4000 x 2000 m at 512 x 512 pixels: zoom 15 by width, 16 by height; tiles are 2445.98 m
            TerTileCrop crop = _web.CreateTerTileCrop(new TerRect(new TerPoint(-1000, -1000), new TerPoint(3000, 1000)), new Display(512, 512));

            // 4000 m is 4000 / 40075016.69 of the world. At zoom 15 the world is 256 × 2^15
            // pixels, which gives that share about 837 pixels, at least the display's 512, while
            // zoom 14 gives about 418. The 2000 m height needs zoom 16, and the smaller zoom wins.
            Assert.Equal(15, crop.zoomLevel);
            // With 2445.98 m tiles, x from -1000 to 3000 floors to ix -1 through 1, and y from
            // -1000 to 1000 floors to iy -1 and 0. Rows are listed from the top, iy 0 first, each
            // row left to right.
            Assert.Equal(new[] { "-1,0", "0,0", "1,0", "-1,-1", "0,-1", "1,-1" },
                crop.TileInfoList.ConvertAll(t => t.ix + "," + t.iy));
            // File names join map type, ix, iy and zoom; this factory's map type is Satellite when
            // none is set.
            Assert.Equal("Satellite_-1_0_15.tile", crop.TileInfoList[0].TileFilename);
        }

        [Fact]
        public void ZoomRoundsUpBarringNoiseAndIsAtLeastFour()
        {
            // At zoom 7 the world is 256 × 128 = 32768 pixels, and 1/64 of it is exactly 512, so 7
            // suffices. A share of 0.01 needs 512 / 2.56 = 200 times the tile, so 8. A share of
            // 0.5 would need only zoom 1 but is raised to 4.
            Assert.Equal(7, TileFactoryBase.zoom(512, 256, 1.0 / 64));
            Assert.Equal(7, TileFactoryBase.zoom(512, 256, 1.0 / 64 * (1 + 1e-9)));
            Assert.Equal(8, TileFactoryBase.zoom(512, 256, 0.01));
            Assert.Equal(4, TileFactoryBase.zoom(256, 256, 0.5));

            // the smaller of the two axes' zooms, at most 21
            var wide = new TerRect(new TerPoint(0, 0), new TerPoint(TileFactoryBase.PERIMETER / 64, TileFactoryBase.PERIMETER / 1024));
            // The width PERIMETER / 64 needs zoom 7 and the height PERIMETER / 1024 needs 11, so
            // the result is 7.
            Assert.Equal(7, TileFactoryBase.GetZoomLevel(wide, new Display(512, 512), true));
            // A 1 m square would need 2 × 40075016.69 ≈ 2^26.3 times the tile, so zoom 27, which
            // is capped to 21.
            Assert.Equal(21, TileFactoryBase.GetZoomLevel(new TerRect(new TerPoint(0, 0), new TerPoint(1, 1)), new Display(512, 512), true));
            Assert.Equal(9, TileFactoryBase.GetZoomLevel(new TerRect(new TerPoint(0, 0), new TerPoint(1, 1)), new Display(512, 512), false));
        }

        [Fact]
        public void WrongCornersAndIndicesAreRefusedAndAnUnusableViewGivesNoTiles()
        {
            Assert.Throws<Exception>(() => new TerRect(new TerPoint(1, 0), new TerPoint(0, 1)));
            Assert.Throws<Exception>(() => new TerRect(new TerPoint(0, 1), new TerPoint(1, 1)));
            Assert.Throws<Exception>(() => new TerTileCrop("t", 2, 0, 1, 0, 5).TileInfoList);

            // NaN fails none of TerRect's corner checks, so the rectangle is built. The crop then
            // reports zoom int.MinValue and lists no tiles instead of throwing.
            TerTileCrop crop = _web.CreateTerTileCrop(new TerRect(new TerPoint(0, 0), new TerPoint(double.NaN, 1)), new Display(512, 512));
            Assert.Equal(int.MinValue, crop.zoomLevel);
            Assert.Empty(crop.TileInfoList);
        }

        [Fact]
        public void EngineConvertsWebMercatorToUtmAndBoundsARectangleBack()
        {
            var engine = new ReprojectorEngine(Helpers.Utm32N);

            // 10°E 55°N
            TerPoint utm = engine.Convert(new TerPoint(1113194.91, 7361866.11));
            // 10°E lies east of the 9°E central meridian, so the easting exceeds 500000.
            Assert.Equal(563967, utm.X, 0);
            Assert.Equal(6095249, utm.Y, 0);

            TerRect back = engine.InvConvert(new TerRect(new TerPoint(utm.X - 1000, utm.Y - 1000), new TerPoint(utm.X + 1000, utm.Y + 1000)), 3);
            // The middle of the returned box lands back on the point to within half a metre, so
            // the bound is close to symmetric around it.
            Assert.Equal(1113194.91, (back.LL.X + back.UR.X) / 2, 0);
            Assert.Equal(7361866.11, (back.LL.Y + back.UR.Y) / 2, 0);
            // 2000 m at 55°N stretch by about 1 / cos 55° in web mercator, a little more where the grid is turned
            Assert.InRange(back.Width, 3480, 3560);
            // 2000 / cos 55° ≈ 3487 m. A turn of about 0.8°, which is 1° of longitude times sin
            // 55°, widens the box to about 3487 × (cos 0.8° + sin 0.8°) ≈ 3535 m on both axes.
            Assert.InRange(back.Height, 3480, 3560);
        }
    }
}

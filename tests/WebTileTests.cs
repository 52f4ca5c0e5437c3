/*
 * Tests a tiled terrain cache through a tiled-terrace class and a map-tile factory, all using one
 * fixed 18 x 16 km view drawn on a 512 x 512 display. The first run fetches tiles, so later runs
 * find them in memory or in the cache directory under _root. Checks cover cache file paths,
 * keeping and clearing tiles in memory and on disk, background loading with its ready events and
 * cancellation, and message tiles for failed or timed-out requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LANNOLOR.Projections;
using LANNOLOR.UI.GoogleMap.TiledTerrace.Properties;
using Xunit;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace.Tests
{
    public class WebTileTests : StandInTest
    {
        // About 18 x 16 km of web mercator around 10.2°E 56.15°N
        static readonly TerRect View = new TerRect(new TerPoint(1126000, 7580000), new TerPoint(1144000, 7596000));
        static readonly Display Screen = new Display(512, 512);

        /// <summary>
        /// Lists every cached tile file at any depth below the test root, so tests can count files
        /// or pick one.
        /// </summary>
        string[] CachedFiles()
        {
            return Directory.GetFiles(_root, "*.tile", SearchOption.AllDirectories);
        }

        [Fact]
        public void TilesOfAViewComeFromTheServiceAndAreWrittenToTheCache()
        {
            var factory = new GoogleMapTileFactory("test") { GoogleMapsMapType = GoogleMapTileFactory.GoogleMapsMapTypeEnum.Terrain };
            List<Tile> tiles = new TiledTerrace(_root, factory).GetTiles(View, Screen);

            // The view is larger than one tile at the chosen zoom, so a single tile would mean the
            // view was not fully covered.
            Assert.True(tiles.Count >= 4);
            foreach (Tile tile in tiles)
            {
                TileInfo info = tile.TileInfo;
                Assert.True(tile.ImageOk);
                Assert.Equal(new Size(512, 512), tile.Image.Size);
                // The cache path is built from the projection folder, the zoom and the map type;
                // for ix=3, iy=5 at zoom 12 it would be 12/Terrain_3_5_12.tile.
                Assert.True(File.Exists(Path.Combine(_root, "Google_Maps_Spherical_Mercator", info.zoomLevel.ToString(),
                    String.Format("Terrain_{0}_{1}_{2}.tile", info.ix, info.iy, info.zoomLevel))));
            }

            var web = new MapProjection(MapProjection.GoogleMapProjectionString, true);
            TerRect rect = factory.GetTileRect(tiles[0].TileInfo);
            double pixel = factory.GetPixelWidth(tiles[0].TileInfo.zoomLevel);
            Helpers.AssertCheckerboard((Bitmap)tiles[0].Image, (i, j) =>
            {
                double lon, lat;
                // Maps each pixel centre to longitude and latitude: x counts right from the
                // lower-left corner, y counts down from the upper edge, so pixel (0,0) sits half a
                // pixel in from the top-left corner.
                web.Proj2Geo(rect.LL.X + (i + 0.5) * pixel, rect.UR.Y - (j + 0.5) * pixel, out lon, out lat);
                return new[] { lon, lat };
            }, tiles[0].TileInfo.zoomLevel, "terrain");
        }

        [Fact]
        public void TilesAreKeptInMemoryAndOnDiskUntilCleared()
        {
            var terrace = new TiledTerrace(_root, new GoogleMapTileFactory("test"));
            List<Tile> tiles = terrace.GetTiles(View, Screen);
            TileInfo info = tiles[0].TileInfo;
            // The same tile object comes back, not a fresh copy, which shows the first call kept
            // it in memory.
            Assert.Same(tiles[0], terrace.GetTile(info));

            // From here on a request would fail, so a good tile can only come from the disk
            Helpers.UseProxy(Helpers.FreePort());
            var again = new TiledTerrace(_root, new GoogleMapTileFactory("test"));
            // A new terrace starts with empty memory, so the tile can only be found in the cache
            // files.
            Assert.Null(again.GetTile_FromMemory(info));
            Tile fromDisk = again.GetTile(info);
            Assert.True(fromDisk.ImageOk);
            Assert.Same(fromDisk, again.GetTile_FromMemory(info));
            again.ClearTilesInMemory();
            Assert.Null(again.GetTile_FromMemory(info));

            string old = CachedFiles()[0];
            // Only this file is made two days old; the others keep their recent access times and
            // must stay under the one-day limit.
            File.SetLastAccessTimeUtc(old, DateTime.UtcNow.AddDays(-2));
            again.RemoveRepositoryFilesNotAccessedRecently(TimeSpan.FromDays(1));
            Assert.False(File.Exists(old));
            Assert.Equal(tiles.Count - 1, CachedFiles().Length);
        }

        [Fact]
        public async Task BackgroundLoadingFillsTheListReportsCompletionAndStopsWhenCancelled()
        {
            var terrace = new TiledTerrace(_root, new GoogleMapTileFactory("test"));
            var events = new List<bool>();
            terrace.OnTerraceTileReady += complete => events.Add(complete);
            var tiles = new List<Tile>();
            // Tiles are appended to the given list while the task runs, and the task finishes when
            // loading is done.
            await TiledTerrace.GetTiles_UsingTask(CancellationToken.None, terrace, View, Screen, tiles);

            int count = terrace.GetTilesInfo(View, Screen).Count;
            Assert.Equal(count, tiles.Count(t => t.ImageOk));
            // once after the memory and disk pass, then once for each new tile, the last one complete
            Assert.Equal(Enumerable.Repeat(false, count).Concat(new[] { true }), events);

            events.Clear();
            await TiledTerrace.GetTiles_UsingTask(CancellationToken.None, terrace, View, Screen, new List<Tile>());
            // Every tile is now in memory, so the second pass sends one complete event and nothing
            // else.
            Assert.Equal(new[] { true }, events);

            var fresh = new TiledTerrace(Helpers.NewRoot(), new GoogleMapTileFactory("test"));
            var cancellation = new CancellationTokenSource();
            // A fresh root means nothing is on disk, and cancelling at the first event stops
            // loading before any tile lands in the list.
            fresh.OnTerraceTileReady += complete => cancellation.Cancel();
            var none = new List<Tile>();
            await TiledTerrace.GetTiles_UsingTask(cancellation.Token, fresh, View, Screen, none);
            Assert.Empty(none);
        }

        [Fact]
        public void FailedOrTimedOutDownloadsGiveAMessageTileThatIsNotCached()
        {
            Helpers.UseProxy(Helpers.FreePort());
            var factory = new GoogleMapTileFactory("test");
            var terrace = new TiledTerrace(_root, factory);
            TileInfo info = terrace.GetTilesInfo(View, Screen)[0];

            Tile failed = terrace.GetTile(info);
            Assert.False(failed.ImageOk);
            AssertSamePicture(GoogleMapWebRequest.DrawStringInBmp(512, 512, Resource.GoogleMapFailed), failed.Image);

            // The listener accepts connections but never writes a reply, so the request times out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Helpers.UseProxy(((IPEndPoint)silent.LocalEndpoint).Port);
                factory.TimeoutInSeconds = -300;
                terrace.ClearTilesInMemory();
                Tile timedOut = terrace.GetTile(info);
                Assert.False(timedOut.ImageOk);
                AssertSamePicture(GoogleMapWebRequest.DrawStringInBmp(512, 512, Resource.GoogleMapTimeOut), timedOut.Image);
            }
            finally
            {
                silent.Stop();
            }
            // Neither failed tile was written, so the cache directory was never created.
            Assert.False(Directory.Exists(_root));
        }

        static void AssertSamePicture(Image expected, Image actual)
        {
            var a = new MemoryStream();
            var b = new MemoryStream();
            expected.Save(a, ImageFormat.Png);
            actual.Save(b, ImageFormat.Png);
            // Compares the PNG encodings byte for byte, so both images must have the same pixels
            // and the same encoded metadata.
            Assert.Equal(a.ToArray(), b.ToArray());
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The web map tests point WebRequest.DefaultWebProxy at the stand-in, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOLOR.UI.GoogleMap.TiledTerrace.Tests
{
    static class Helpers
    {
        public const string Utm32N = "PROJCS[\"WGS_1984_UTM_Zone_32N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",9],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0],UNIT[\"Meter\",1]]";

        static readonly int StandInPort = StartStandIn();

        static int StartStandIn()
        {
            int port = FreePort();
            new StaticMapServer.StaticMapServer(port).Start();
            return port;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends the library's requests to the static map stand-in, or to another port on this machine.</summary>
        public static void UseProxy(int? port = null)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + (port ?? StandInPort));
        }

        public static string NewRoot()
        {
            return Path.Combine(Path.GetTempPath(), "tiledterrace-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Samples the bitmap on a lattice and checks each pixel against the stand-in's checkerboard at its
        /// lon/lat, skipping pixels within 3 pixels of a cell edge.
        /// </summary>
        public static void AssertCheckerboard(Bitmap bitmap, Func<int, int, double[]> lonLatOfPixel, int zoom, string maptype)
        {
            int checkedPixels = 0;
            for (int j = 5; j < bitmap.Height; j += 23)
            {
                for (int i = 7; i < bitmap.Width; i += 23)
                {
                    Color expected = ColourAt(lonLatOfPixel(i, j), zoom, maptype);
                    if (expected != ColourAt(lonLatOfPixel(i - 3, j - 3), zoom, maptype) || expected != ColourAt(lonLatOfPixel(i + 3, j + 3), zoom, maptype)
                        || expected != ColourAt(lonLatOfPixel(i - 3, j + 3), zoom, maptype) || expected != ColourAt(lonLatOfPixel(i + 3, j - 3), zoom, maptype))
                    {
                        continue;
                    }
                    Color actual = bitmap.GetPixel(i, j);
                    Assert.True(Math.Abs(actual.R - expected.R) < 40 && Math.Abs(actual.G - expected.G) < 40 && Math.Abs(actual.B - expected.B) < 40,
                        String.Format("pixel ({0},{1}) is {2}, expected {3}", i, j, actual, expected));
                    checkedPixels++;
                }
            }
            Assert.True(checkedPixels > 100);
        }

        static Color ColourAt(double[] lonLat, int zoom, string maptype)
        {
            return StaticMapServer.StaticMapServer.ColourAt(lonLat[0], lonLat[1], zoom, maptype);
        }
    }

    /// <summary>A test that sends the library's requests to the stand-in and caches tiles under a fresh root.</summary>
    public abstract class StandInTest : IDisposable
    {
        protected readonly string _root = Helpers.NewRoot();

        protected StandInTest()
        {
            Helpers.UseProxy();
        }

        public void Dispose()
        {
            Helpers.UseProxy();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }
}

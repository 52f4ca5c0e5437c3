/*
 * Stand-in for the static map service (GET /maps/api/staticmap), for tests and tries on this
 * machine. It answers a JPEG computed from center=lat,lon, zoom, size=WxH and maptype: a
 * checkerboard in longitude and latitude, with cells 90 / 2^zoom degrees wide, in two colours per
 * map type. It listens on every host name, so it also answers requests sent to it as an HTTP proxy.
 * It checks no signature.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace StaticMapServer
{
    public class StaticMapServer
    {
        private readonly HttpListener _listener = new HttpListener();

        public StaticMapServer(int port)
        {
            _listener.Prefixes.Add(String.Format("http://*:{0}/", port));
        }

        public static void Main(string[] args)
        {
            new StaticMapServer(int.Parse(args[0])).Start();
            Console.WriteLine("Static map stand-in listening on port {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private static void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                Bitmap bitmap = context.Request.Url.AbsolutePath == "/maps/api/staticmap" ? Render(context.Request.QueryString) : null;
                if (bitmap == null)
                {
                    response.StatusCode = 400;
                    return;
                }
                MemoryStream jpeg = new MemoryStream();
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                bitmap.Dispose();
                response.ContentType = "image/jpeg";
                response.ContentLength64 = jpeg.Length;
                jpeg.WriteTo(response.OutputStream);
            }
        }

        private static readonly Dictionary<string, Color[]> ColoursOfMapType = new Dictionary<string, Color[]>
        {
            { "roadmap", new[] { Color.White, Color.Gray } },
            { "satellite", new[] { Color.DarkGreen, Color.SaddleBrown } },
            { "terrain", new[] { Color.Khaki, Color.Olive } },
            { "hybrid", new[] { Color.Navy, Color.Orange } }
        };

        /// <summary>The two colours of a map type's checkerboard, or null for an unknown type.</summary>
        public static Color[] Colours(string maptype)
        {
            Color[] colours;
            return maptype != null && ColoursOfMapType.TryGetValue(maptype, out colours) ? colours : null;
        }

        /// <summary>The checkerboard colour at a longitude and latitude.</summary>
        public static Color ColourAt(double lon, double lat, int zoom, string maptype)
        {
            double cell = 90.0 / Math.Pow(2, zoom);
            long parity = (long)Math.Floor(lon / cell) + (long)Math.Floor(lat / cell);
            return Colours(maptype)[parity & 1];
        }

        /// <summary>The image for a request's parameters, or null when one is missing or malformed.</summary>
        public static Bitmap Render(System.Collections.Specialized.NameValueCollection query)
        {
            string[] center = (query["center"] ?? "").Split(',');
            string[] size = (query["size"] ?? "").Split('x');
            double lat, lon;
            int zoom, width, height;
            if (center.Length != 2 || size.Length != 2 || Colours(query["maptype"]) == null
                || !double.TryParse(center[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                || !double.TryParse(center[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
                || !int.TryParse(query["zoom"], NumberStyles.None, CultureInfo.InvariantCulture, out zoom)
                || !int.TryParse(size[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                || !int.TryParse(size[1], NumberStyles.None, CultureInfo.InvariantCulture, out height)
                || Math.Abs(lat) >= 90 || zoom > 21 || width < 1 || height < 1 || width > 2048 || height > 2048)
            {
                return null;
            }

            // Web mercator pixels: the world is 256 * 2^zoom pixels wide, the image centred on center.
            double world = 256 * Math.Pow(2, zoom);
            double centerX = (lon + 180) / 360 * world;
            double centerY = (1 - Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) / Math.PI) / 2 * world;
            int[] pixels = new int[width * height];
            for (int j = 0; j < height; j++)
            {
                double y = centerY + j + 0.5 - height / 2.0;
                double pixelLat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / world))) * 180 / Math.PI;
                for (int i = 0; i < width; i++)
                {
                    double pixelLon = (centerX + i + 0.5 - width / 2.0) / world * 360 - 180;
                    pixels[j * width + i] = ColourAt(pixelLon, pixelLat, zoom, query["maptype"]).ToArgb();
                }
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}

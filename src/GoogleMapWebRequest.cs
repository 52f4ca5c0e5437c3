/*
 * Builds a signed static map request URL for a centre point, downloads the image, and returns a
 * bitmap with a centred message if anything fails. The constructor recovers the signing key once
 * by decrypting a stored value with a key and IV derived from a password. Sign appends the client
 * and optional channel parameters, then adds an HMAC-SHA1 signature over path and query.
 * WebRequest performs the download with the given timeout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LANNOLOR.UI.GoogleMap.TiledTerrace.Properties;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
	public class GoogleMapWebRequest
	{
		private readonly string _clientKey;
		private string _productId;

		public GoogleMapWebRequest(string productId)
		{
			// Successive GetBytes calls continue one derived byte stream, so the 32-byte key must
			// be requested before the 16-byte IV.
			PasswordDeriveBytes seed = new PasswordDeriveBytes("<key-password>", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
			byte[] bytes = KeyIV(seed.GetBytes(32), seed.GetBytes(16));
			// The decrypted bytes are read as UTF-16 text; Sign later base64-decodes this string
			// to get the HMAC key.
			_clientKey = Encoding.Unicode.GetString(bytes);

			_productId = productId;
		}

		/// <summary>
		/// Decrypts with Rijndael through a CryptoStream in write mode; Close flushes the final
		/// block and strips padding before the bytes are read from the MemoryStream.
		/// </summary>
		private static byte[] KeyIV(byte[] Key, byte[] IV)
		{
			// A stand-in signing key, which only the static map stand-in in stubs/ accepts.
			byte[] bytesIn = Convert.FromBase64String("vDllFAGmr50B7oGfIJcn7YJOtjNGVkWYWe9oqtmtV/GjXJ8pACHdMn+h8x03FcEeUkT7qunfrtZ/Ql+PnCVHP7Er6g41bMDvrqDqlmK4Vgx703NO979HpNUs8bhMDvSw");

			MemoryStream ms = new MemoryStream();
			Rijndael alg = Rijndael.Create();

			alg.Key = Key;
			alg.IV = IV;
			CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

			cs.Write(bytesIn, 0, bytesIn.Length);
			cs.Close();

			byte[] bytesOut = ms.ToArray();
			return bytesOut;
		}

		public Image GetGoogleMapImage(double lon, double lat, int zoomLevel, int imageSizeX, int imageSizeY, string maptype, int timeout, out bool hasDownloaded)
		{
			// Invariant culture keeps '.' as the decimal separator, and latitude comes before
			// longitude in the center parameter.
			string urlStr = String.Format(CultureInfo.InvariantCulture, "http://maps.googleapis.com/maps/api/staticmap?center={0},{1}&zoom={2}&size={3}x{4}&maptype={5}&format=jpg-baseline&sensor=false"
				, lat, lon, zoomLevel, imageSizeX, imageSizeY, maptype);

			// Signing must happen last, because the signature covers the full query, including the
			// client parameter it appends.
			urlStr = Sign(urlStr, "<client-id>", _productId, _clientKey);
			return WebRequest(urlStr, timeout, imageSizeX, imageSizeY, out hasDownloaded);
		}

		//The ‘client-ID’ and the cryptographic signature are always mandatory parameters in the parameter list of a Google Maps API URL
		//signs a url with a key
		private string Sign(string url, string clientId, string productId, string keyString)
		{
			var encoding = new ASCIIEncoding();

			// An empty or whitespace product id sends only the client parameter, with no channel.
			if (string.IsNullOrWhiteSpace(productId))
			{
				url = url + "&client=" + clientId;
			}
			else
			{
				url += string.Format("&client={0}&channel={1}", clientId, _productId);
			}

			// Converts URL-safe base64 back to standard base64 before decoding.
			keyString = keyString.Replace("-", "+").Replace("_", "/");
			byte[] key = Convert.FromBase64String(keyString);

			var uri = new Uri(url);
			// Only the path and query are signed; the scheme and host are left out of the hashed
			// bytes.
			byte[] urlBytes = encoding.GetBytes(uri.LocalPath + uri.Query);

			var hmac = new HMACSHA1(key);
			byte[] hash = hmac.ComputeHash(urlBytes);

			// Turned back into URL-safe base64 so the signature can be appended without escaping.
			string signature = Convert.ToBase64String(hash).Replace("+", "-").Replace("/", "_");

			string result = uri.Scheme + "://" + uri.Host + uri.LocalPath + uri.Query + "&signature=" + signature;

			return result;
		}

		/// <summary>
		/// On success the bitmap is decoded from the response stream and hasDownloaded becomes
		/// true. Any exception instead returns a message bitmap of the requested size with
		/// hasDownloaded left false; timeouts get their own message.
		/// </summary>
		public Bitmap WebRequest(string requestString, int timeout, int imageSizeX, int imageSizeY, out bool hasDownloaded)
		{
			Bitmap bitmap = null;
			hasDownloaded = false;
			WebRequest request = System.Net.WebRequest.Create(requestString);
			request.Timeout = timeout;

			try
			{
				using (WebResponse response = request.GetResponse())
				{
					using (Stream stream = response.GetResponseStream())
					{
						// Copied so that the bitmap does not need the stream after it is closed.
						using (Bitmap streamed = new Bitmap(stream))
						{
							bitmap = new Bitmap(streamed);
						}
						stream.Dispose();
						hasDownloaded = true;
					}
				}
				return bitmap;
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.Timeout)
				{
					return DrawStringInBmp(imageSizeX, imageSizeY, Resource.GoogleMapTimeOut);
				}
				else
				{
					return DrawStringInBmp(imageSizeX, imageSizeY, Resource.GoogleMapFailed);
				}
			}
			catch (Exception)
			{
				return DrawStringInBmp(imageSizeX, imageSizeY, Resource.GoogleMapFailed);
			}
		}

		/// <summary>
		/// Fills the bitmap white, then draws black Tahoma 18 text centred both ways.
		/// </summary>
		public static Bitmap DrawStringInBmp(int imageSizeX, int imageSizeY, string message)
		{
			var bmp = new Bitmap(imageSizeX, imageSizeY);
			bmp.MakeTransparent(Color.White);
			RectangleF rect = new RectangleF(0, 0, bmp.Width, bmp.Height);

			var g = Graphics.FromImage(bmp);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = PixelOffsetMode.HighQuality;
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
			var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
			g.FillRectangle(Brushes.White, 0, 0, bmp.Width, bmp.Height);
			var font = new Font("Tahoma", 18);
			g.DrawString(message, font, Brushes.Black, rect, format);
			g.Flush();
			font.Dispose();
			format.Dispose();
			g.Dispose();

			return bmp;
		}
	}
}

/*
 * Converts between the web map's spherical mercator grid and a target projection, for single
 * points, rectangles and whole bitmaps. Points pass through geographic WGS 1984: a mercator
 * projection object handles the mercator side, and a Reprojector from WGS 1984 to the target
 * handles the rest. For geographic targets only the datum step is used. InvConvert(TerRect) finds
 * the mercator bounds of a target rectangle so the right source tiles can be fetched. The two
 * bitmap methods resample a mosaic onto an output tile, one pixel by pixel and one through a grid
 * reprojector that works on raw pixel bytes.
 */
using System.Drawing;
using System.Diagnostics;
using LANNOLOR.Projections;
using LANNOLOR.Projections.GridReprojector;
using System;
using System.Runtime.InteropServices;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
	public class ReprojectorEngine
	{
		/// <summary>
		/// WKT for geographic WGS 1984; it is the source side of _reprojector.
		/// </summary>
		private static readonly string GCS_WGS_1984 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]]";
		private readonly string _projectionStringTarget;
		private readonly Reprojector _reprojector;
		private readonly MapProjection _mapProjection;
		private MapProjection _mapProjIn;
		private MapProjection _mapProjOut;

		public ReprojectorEngine(string projectionStringTarget)
		{
			_projectionStringTarget = projectionStringTarget;
			// _mapProjection serves the point conversions, while _mapProjIn and _mapProjOut serve
			// only the bitmap method.
			_mapProjection = new MapProjection(MapProjection.GoogleMapProjectionString, true);
			_reprojector = new Reprojector(GCS_WGS_1984, projectionStringTarget);

			if (MapProjection.IsGeographical(projectionStringTarget))
			{
				_reprojector.TypeOfConversion = Reprojector.ConversionType.DatumConversionOnly;
			}
			else
			{
				_reprojector.TypeOfConversion = Reprojector.ConversionType.Full;
			}

			_mapProjIn = new MapProjection(MapProjection.GoogleMapProjectionString, true);
			_mapProjOut = new MapProjection(_projectionStringTarget, true);
		}

		/// <summary>Convert from the spherical mercator projection to the given projection</summary>
		private void Convert(ref double x, ref double y)
		{
			double lon;
			double lat;
			_mapProjection.Proj2Geo(x, y, out lon, out lat);
			_reprojector.Convert(ref lon, ref lat);
			x = lon;
			y = lat;
		}

		/// <summary>Convert from the given projection to the spherical mercator projection</summary>
		private void InvConvert(ref double x, ref double y)
		{
			// Runs in reverse order of Convert: from the target to geographic first, then
			// projected into mercator.
			_reprojector.InvConvert(ref x, ref y);
			var lon = x;
			var lat = y;
			_mapProjection.Geo2Proj(lon, lat, out x, out y);
		}

		/// <summary>Convert a source point to the given projection</summary>
		public TerPoint Convert(TerPoint sourcePoint)
		{
			double x = sourcePoint.X;
			double y = sourcePoint.Y;
			Convert(ref x, ref y);
			return new TerPoint(x, y);
		}

		/// <summary>
		/// The spherical mercator projection is warped, so straight lines in the given projection will not be straight lines in the spherical mercator projection
		/// Therefore we find the boundary of the target projection by running around the boundary, converting and find the maximum extent of the source points
		/// The points are spaced equidistantly, this makes sure that we do not skip some parts of the boundary
		/// </summary>
		public TerRect InvConvert(TerRect targetRect, int iSub)
		{
			double xMinRes = Double.PositiveInfinity;
			double xMaxRes = Double.NegativeInfinity;
			double yMaxRes = Double.NegativeInfinity;
			double yMinRes = Double.PositiveInfinity;

			for (int i = 0; i <= iSub + 1; i++)
			{
				double x = targetRect.LL.X;
				double y = targetRect.LL.Y + targetRect.Height * i / (iSub + 1);
				InvConvert(ref x, ref y);
				xMinRes = Math.Min(x, xMinRes);
				xMaxRes = Math.Max(x, xMaxRes);
				yMaxRes = Math.Max(y, yMaxRes);
				yMinRes = Math.Min(y, yMinRes);
			}

			for (int i = 0; i <= iSub + 1; i++)
			{
				double x = targetRect.UR.X;
				double y = targetRect.LL.Y + targetRect.Height * i / (iSub + 1);
				InvConvert(ref x, ref y);
				xMinRes = Math.Min(x, xMinRes);
				xMaxRes = Math.Max(x, xMaxRes);
				yMaxRes = Math.Max(y, yMaxRes);
				yMinRes = Math.Min(y, yMinRes);
			}

			for (int i = 0; i <= iSub + 1; i++)
			{
				double x = targetRect.LL.X + targetRect.Width * i / (iSub + 1);
				double y = targetRect.UR.Y;
				InvConvert(ref x, ref y);
				xMinRes = Math.Min(x, xMinRes);
				xMaxRes = Math.Max(x, xMaxRes);
				yMaxRes = Math.Max(y, yMaxRes);
				yMinRes = Math.Min(y, yMinRes);
			}

			for (int i = 0; i <= iSub + 1; i++)
			{

				double x = targetRect.LL.X + targetRect.Width * i / (iSub + 1);
				double y = targetRect.LL.Y;
				InvConvert(ref x, ref y);
				xMinRes = Math.Min(x, xMinRes);
				xMaxRes = Math.Max(x, xMaxRes);
				yMaxRes = Math.Max(y, yMaxRes);
				yMinRes = Math.Min(y, yMinRes);
			}

			return new TerRect(new TerPoint(xMinRes, yMinRes), new TerPoint(xMaxRes, yMaxRes));
		}

		/// <summary>
		/// This method takes the source bitmap data, reprojects it and stores it in a destinater bitmap
		/// The source and target projections are given as lowerLeftPoints and a dx and dy
		/// This method is rather slow, since reprojection is an expensive operation. See the MANGLER method for proper speed.
		/// </summary>
		public Bitmap Convert_Simple(Bitmap bmpSource,
			TerPoint lowerLeftPointSource, double dxSource, double dySource,
			TerPoint lowerLeftPointTarget, int nxTarget, int nyTarget, double dxTarget, double dyTarget)
		{
			Stopwatch sw = new Stopwatch();
			sw.Reset();
			sw.Start();
			Bitmap bmpDest = new Bitmap(nxTarget, nyTarget);

			for (int i = 0; i < nxTarget; i++)
			{
				for (int j = 0; j < nyTarget; j++)
				{
					double xLocation = lowerLeftPointTarget.X + (i + 0.5) * dxTarget;
					double yLocation = lowerLeftPointTarget.Y + ((nyTarget - 1 - j) + 0.5) * dyTarget;
					InvConvert(ref xLocation, ref yLocation);

					var target = new TerPoint(xLocation, yLocation);
					Color c = GetColor(bmpSource, target, lowerLeftPointSource, dxSource, dySource);
					bmpDest.SetPixel(i, j, c);
				}
			}
			sw.Stop();
			System.Console.Out.WriteLine("Time: {0}", sw.Elapsed.TotalSeconds);
			return bmpDest;
		}

		/// <summary>
		/// The index is truncated toward zero, so an offset of -0.5 pixel still lands in column 0;
		/// points farther outside return black. Rows are flipped because yIndex counts upward: with
		/// height 1024, yIndex 0 reads row 1023.
		/// </summary>
		public static Color GetColor(Bitmap bmp, TerPoint point, TerPoint lowerLeftPoint, double dxPixel, double dyPixel)
		{
			double xdiff = point.X - lowerLeftPoint.X;
			double ydiff = point.Y - lowerLeftPoint.Y;
			int xIndex = (int)(xdiff / dxPixel);
			int yIndex = (int)(ydiff / dyPixel);

			if (xIndex < 0 || xIndex >= bmp.Width || yIndex < 0 || yIndex >= bmp.Height)
			{
				return Color.Black;
			}
			else
			{
				return bmp.GetPixel(xIndex, bmp.Height - 1 - yIndex);
			}
		}

		/// <summary>
		/// This method takes the source bitmap data, reprojects it and stores it in a destinater bitmap
		/// The source and target projections are given as lowerLeftPoints and a dx and dy (meters in rectilinear coordinate system)
		/// This method is based on the MANGLER implementation.
		/// </summary>
		public Bitmap Convert_MANGLER_2_STEP_PROJ(Bitmap bmpIn,
			TerPoint lowerLeftPointSource, double dxSource, double dySource,
			TerPoint lowerLeftPointTarget, int nxTarget, int nyTarget, double dxTarget, double dyTarget)
		{
			Stopwatch sw = new Stopwatch();
			sw.Reset();
			sw.Start();
			Bitmap bmpOut = new Bitmap(nxTarget, nyTarget);
			double latInGoogle = 0;
			double lonInGoogle = 0;

			_mapProjIn.Proj2Geo(lowerLeftPointSource.X, lowerLeftPointSource.Y, out lonInGoogle, out latInGoogle);
			double latOut = 0;
			double lonOut = 0;
			_mapProjOut.Proj2Geo(lowerLeftPointTarget.X, lowerLeftPointTarget.Y, out lonOut, out latOut);
			double orientation = _mapProjOut.GetConvergence(lonOut, latOut); // The convergence angle at the first output-grid point defines the orientation of the output grid.

			GridInfo gridIn = new GridInfo
			{
				Dx = dxSource,
				Dy = dySource,
				ElementCenterValues = true,
				LatOrigin = latInGoogle,
				LonOrigin = lonInGoogle,
				Orientation = 0,               // The google map projection is defined to coincide with longitude/latitude on tiles.
				OriginInFirstElementCenter = false,
				ProjectionString = MapProjection.GoogleMapProjectionString,
				X0 = 0,
				Y0 = 0,
				XCount = bmpIn.Width,
				YCount = bmpIn.Height
			};

			GridInfo gridOut = new GridInfo
			{
				Dx = dxTarget,
				Dy = dyTarget,
				ElementCenterValues = true, // The call Convert(x,y) should therefore be done at pixel-center coordinates.
				LatOrigin = latOut,
				LonOrigin = lonOut,
				Orientation = orientation, // For terrace-adjusted tiles, we always pick the same orientation as the tile. We have specified the tile-origin to be (lonOut, latOut) as this is consistent with the way that the the GisDatabase creates tile coordinates
				OriginInFirstElementCenter = false,
				ProjectionString = _projectionStringTarget,
				X0 = 0,
				Y0 = 0,
				XCount = nxTarget,
				YCount = nyTarget
			};
			GridReprojector gr = new GridReprojector(gridIn);

			gr.DoInterpolate = false;
			gr.SetTarget(gridOut);
			gr.Reprojector.TypeOfConversion = Reprojector.ConversionType.ProjectionsOnly; // We do not want to change datum, so we perform projections only (bypassing datum conversions)
			gr.Reprojector.BypassDatumConversions();
			gr.Initialize(useOldStep0: true);
			Rectangle lockRectangleIn = new Rectangle(0, 0, bmpIn.Width, bmpIn.Height);
			// The input is locked read-only and copied into a managed array, because
			// ConvertBitmapData works on arrays; the byte count is |stride| * height.
			var bmpDataIn = bmpIn.LockBits(lockRectangleIn, System.Drawing.Imaging.ImageLockMode.ReadOnly, bmpIn.PixelFormat);
			var ptrIn = bmpDataIn.Scan0;
			var bytesIn = Math.Abs(bmpDataIn.Stride) * bmpIn.Height;
			byte[] arrIn = new byte[bytesIn];
			Marshal.Copy(ptrIn, arrIn, 0, bytesIn);

			Rectangle lockRectangleOut = new Rectangle(0, 0, bmpOut.Width, bmpOut.Height);
			var bmpDataOut = bmpOut.LockBits(lockRectangleOut, System.Drawing.Imaging.ImageLockMode.WriteOnly, bmpOut.PixelFormat);
			var ptrOut = bmpDataOut.Scan0;
			var bytesOut = Math.Abs(bmpDataOut.Stride) * bmpOut.Height;
			byte[] arrOut = new byte[bytesOut];

			// The output array is filled here, then copied into the locked output bits before both
			// bitmaps are unlocked.
			gr.ConvertBitmapData(arrIn, arrOut);

			Marshal.Copy(arrOut, 0, ptrOut, bytesOut);

			bmpIn.UnlockBits(bmpDataIn);
			bmpOut.UnlockBits(bmpDataOut);
			sw.Stop();
			Console.Out.WriteLine("Time: {0}", sw.Elapsed.TotalSeconds);
			return bmpOut;
		}
	}
}

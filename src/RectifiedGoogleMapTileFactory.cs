/*
 * Builds tiles in the user's projection from web map tiles. For each requested tile, its rectangle
 * is mapped back into the web map projection. The web tiles covering it are fetched through an
 * inner terrace that has its own factory. They are merged into one mosaic and resampled onto the
 * output tile's pixel grid. Changing ProjectionString rebuilds the reprojection engine, and
 * CreateNewTile locks on the current engine, so tile creation through that engine runs one call at
 * a time.
 */
using System.Drawing;
using System.Collections.Generic;
using System;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
	public class RectifiedGoogleMapTileFactory : TileFactoryBase
	{
		private ReprojectorEngine _reprojectorEngine;
		private TiledTerrace _googleMapTerrace;

		public RectifiedGoogleMapTileFactory(string projectionString, string repositoryRoot, string productId)
		{
			_imageSizeX = 512;
			_imageSizeY = 512;

			// The inner factory and terrace handle the web map tiles; the inner terrace uses the
			// same repositoryRoot.
			var googleTileFactory = new GoogleMapTileFactory(productId);
			_googleMapTerrace = new TiledTerrace(repositoryRoot, googleTileFactory);
			_reprojectorEngine = new ReprojectorEngine(projectionString);
			// The overridden setter replaces the engine created just above and sets the grid
			// origin.
			ProjectionString = projectionString;
		}

		public override string ProjectionString
		{
			get
			{
				return base.ProjectionString;
			}
			set
			{
				base.ProjectionString = value;
				_reprojectorEngine = new ReprojectorEngine(value);
			}
		}

		public TiledTerrace GoogleTerrace
		{
			get
			{
				return _googleMapTerrace;
			}
		}

		public override Tile CreateNewTile(TileInfo rectifiedTileInfo)
		{
			ReprojectorEngine reprojectorEngine = _reprojectorEngine;
			lock (reprojectorEngine)
			{
				// A display the size of one output tile, so the inner terrace chooses its zoom as
				// if drawing this tile's pixel count.
				Display display = new Display(_imageSizeX, _imageSizeY);
				TerRect rectifiedRect = GetTileRect(rectifiedTileInfo);
				TerPoint rectifiedLowerLeft = rectifiedRect.LL;
				TerRect nonrectRect = null;

				try
				{
					// With iSub = 3, each edge of the rectangle is sampled at 5 points to bound
					// its warped outline.
					nonrectRect = reprojectorEngine.InvConvert(rectifiedRect, 3);
				}
				catch (Exception)
				{
					Bitmap image = new Bitmap(_imageSizeX, _imageSizeY);
					Tile tile = new Tile(rectifiedTileInfo, image) { ImageOk = false };
					return tile;
				}

				// A NaN corner means the rectangle could not be mapped; a blank tile flagged not
				// OK is returned, as in the exception and no-tiles cases.
				if (nonrectRect == null || double.IsNaN(nonrectRect.LL.X) || double.IsNaN(nonrectRect.LL.Y) || double.IsNaN(nonrectRect.UR.X) || double.IsNaN(nonrectRect.UR.Y))
				{
					Bitmap image = new Bitmap(_imageSizeX, _imageSizeY);
					Tile tile = new Tile(rectifiedTileInfo, image) { ImageOk = false };
					return tile;
				}

				List<Tile> tiles = _googleMapTerrace.GetTiles(nonrectRect, display);

				if (tiles.Count == 0)
				{
					Bitmap image = new Bitmap(_imageSizeX, _imageSizeY);
					Tile tile = new Tile(rectifiedTileInfo, image) { ImageOk = false };
					return tile;
				}

				bool missedImage = false;

				// If any source tile holds a message image instead of map data, the merged result
				// is flagged not OK.
				foreach (var tile in tiles)
				{
					if (!tile.ImageOk)
					{
						missedImage = true;
						break;
					}
				}

				int ixProdMin;
				int ixProdMax;
				int iyProdMin;
				int iyProdMax;

				Bitmap bmpMerged = MergeTiles(tiles, out ixProdMin, out ixProdMax, out iyProdMin, out iyProdMax);
				int zoomLevelProd = tiles[0].TileInfo.zoomLevel;
				var tileTypeProd = tiles[0].TileInfo.tileType;
				// The source anchor passed on is the mosaic's lower-left corner: that of the tile at
				// column ixMin and bottom row iyMin, in the inner factory's units.
				TerPoint terPointProdMin = _googleMapTerrace.TileFactory.GetTileRect(new TileInfo(tileTypeProd, ixProdMin, iyProdMin, zoomLevelProd)).LL;
				// Source pixel sizes come from the inner grid at its zoom; target sizes come from
				// this factory's grid at the requested zoom.
				double xDeltaIn = _googleMapTerrace.TileFactory.GetPixelWidth(zoomLevelProd);
				double yDeltaIn = _googleMapTerrace.TileFactory.GetPixelHeight(zoomLevelProd);
				double xDeltaOut = GetPixelWidth(rectifiedTileInfo.zoomLevel);
				double yDeltaOut = GetPixelHeight(rectifiedTileInfo.zoomLevel);
				Bitmap bmpfinal = reprojectorEngine.Convert_MANGLER_2_STEP_PROJ(bmpMerged, terPointProdMin, xDeltaIn, yDeltaIn, rectifiedLowerLeft, _imageSizeX, _imageSizeY, xDeltaOut, yDeltaOut);
				bmpMerged.Dispose();

				return new Tile(rectifiedTileInfo, bmpfinal) { ImageOk = !missedImage };
			}
		}

		public override object GetTileType()
		{
			// The tile type follows the inner factory's map type, so changing that map type
			// changes this factory's tile type too.
			var googleTileFactory = (GoogleMapTileFactory)_googleMapTerrace.TileFactory;
			GoogleMapTileFactory.GoogleMapsMapTypeEnum gmType = googleTileFactory.GoogleMapsMapType;
			return GoogleMapTileFactory.GetMapTypeAsText(gmType);
		}
	}
}

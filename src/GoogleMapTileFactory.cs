/*
 * Produces tiles from the web map service in its own spherical mercator grid. Each tile's centre
 * is converted by a reprojector and sent as the centre of a static map request at the tile's zoom
 * level. The returned image, or a drawn message image on failure, becomes the tile. The
 * reprojector maps the map projection to itself, with datum conversions bypassed and the
 * conversion type set to reorientation only.
 */
using System;
using System.Drawing;
using LANNOLOR.UI.GoogleMap.TiledTerrace.Properties;
using LANNOLOR.Projections;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class GoogleMapTileFactory : TileFactoryBase
    {
        public enum GoogleMapsMapTypeEnum
        {
            RoadMap,
            Satellite,
            Terrain,
            Hybrid
        }

        /// <summary>
        /// Controls the time to load a tile from GoogleMap in seconds.
        /// </summary>
        public int TimeoutInSeconds = 20;
        /// <summary>
        /// The map type sets the request's maptype parameter, and through GetTileType it also
        /// becomes the tile type text.
        /// </summary>
        private GoogleMapsMapTypeEnum _googleMapsMapType;
        private readonly Reprojector _reprojector;
        private GoogleMapWebRequest _googleMapWebRequest;

        public GoogleMapTileFactory(string productId)
        {
            // 512-pixel images give an upscale of 2 in the base width helpers, so each tile spans
            // twice the 256-pixel extent at its zoom.
            _imageSizeX = 512;
            _imageSizeY = 512;
            TimeoutInSeconds = 20;
            GoogleMapsMapType = GoogleMapsMapTypeEnum.Satellite;
            _googleMapWebRequest = new GoogleMapWebRequest(productId);

            // Setting ProjectionString fixes the grid origin; the reprojector is created
            // afterwards from the same string.
            ProjectionString = MapProjection.GoogleMapProjectionString;
            _reprojector = new Reprojector(ProjectionString, ProjectionString);
            _reprojector.BypassDatumConversions();
            _reprojector.TypeOfConversion = Reprojector.ConversionType.ReorientationOnly;
        }

        public override Tile CreateNewTile(TileInfo tileInfo)
        {
            TerPoint center = GetTileCenter(tileInfo);
            double xtmp = center.X;
            double ytmp = center.Y;
            _reprojector.Convert(ref xtmp, ref ytmp);

            int zoomLevel = tileInfo.zoomLevel;
            // A positive value is read as seconds and turned into milliseconds (20 gives 20000);
            // zero or a negative value is read as milliseconds after the sign is dropped (-5000
            // gives 5000).
            int timeout = TimeoutInSeconds > 0 ? TimeoutInSeconds * 1000 : -TimeoutInSeconds;
            bool hasDownloaded;
            Image image = _googleMapWebRequest.GetGoogleMapImage(xtmp, ytmp, zoomLevel, _imageSizeX, _imageSizeY, GetWebRequestMapType(GoogleMapsMapType), timeout, out hasDownloaded);
            // ImageOk is false when the image is the drawn timeout or failure message, not a
            // downloaded map.
            Tile tile = new Tile(tileInfo, image) { ImageOk = hasDownloaded };
            return tile;
        }

        public GoogleMapsMapTypeEnum GoogleMapsMapType
        {
            get { return _googleMapsMapType; }
            set { _googleMapsMapType = value; }
        }

        /// <summary>
        /// Localized display text from resources; it also serves as the tile type, so it must stay
        /// distinct for each map type.
        /// </summary>
        public static string GetMapTypeAsText(GoogleMapsMapTypeEnum type)
        {
            switch (type)
            {
                case GoogleMapsMapTypeEnum.RoadMap:
                    return Resource.Roadmap;
                case GoogleMapsMapTypeEnum.Satellite:
                    return Resource.Satellite;
                case GoogleMapsMapTypeEnum.Terrain:
                    return Resource.Terrain;
                case GoogleMapsMapTypeEnum.Hybrid:
                    return Resource.Hybrid;
                default:
                    throw new NotSupportedException("Not supported GoogleMap map type");
            }
        }

        /// <summary>
        /// Literal values of the maptype query parameter.
        /// </summary>
        public static string GetWebRequestMapType(GoogleMapsMapTypeEnum type)
        {
            switch (type)
            {
                case GoogleMapsMapTypeEnum.RoadMap:
                    return "roadmap";
                case GoogleMapsMapTypeEnum.Satellite:
                    return "satellite";
                case GoogleMapsMapTypeEnum.Terrain:
                    return "terrain";
                case GoogleMapsMapTypeEnum.Hybrid:
                    return "hybrid";
                default:
                    throw new NotSupportedException("Not supported GoogleMap map type");
            }
        }

        public override object GetTileType()
        {
            return GetMapTypeAsText(GoogleMapsMapType);
        }
    }
}

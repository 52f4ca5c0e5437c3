/*
 * Stand-in for MapProjection of the maker's projection library LANNOLOR.Projections, which no
 * registry serves. It holds only the members that the library calls and hands the projection
 * math on to ProjNET.
 */
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.Projections
{
    public class MapProjection
    {
        /// <summary>The web map's spherical mercator.</summary>
        public const string GoogleMapProjectionString = "PROJCS[\"Google_Maps_Spherical_Mercator\",GEOGCS[\"GCS_Sphere_6378137\",DATUM[\"D_Sphere_6378137\",SPHEROID[\"Sphere_6378137\",6378137,0]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Mercator_1SP\"],PARAMETER[\"False_Easting\",0],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",0],PARAMETER[\"Latitude_Of_Origin\",0],PARAMETER[\"Scale_Factor\",1],UNIT[\"Meter\",1]]";

        private readonly MathTransform _geo2Proj;
        private readonly MathTransform _proj2Geo;

        internal GeographicCoordinateSystem Geographic { get; private set; }

        public MapProjection(string projectionString, bool useDatum)
        {
            CoordinateSystem cs = Parse(projectionString);
            ProjectedCoordinateSystem pcs = cs as ProjectedCoordinateSystem;
            Geographic = pcs != null ? pcs.GeographicCoordinateSystem : (GeographicCoordinateSystem)cs;
            if (pcs != null)
            {
                _geo2Proj = new CoordinateTransformationFactory().CreateFromCoordinateSystems(Geographic, pcs).MathTransform;
                _proj2Geo = _geo2Proj.Inverse();
            }
        }

        internal static CoordinateSystem Parse(string projectionString)
        {
            return new CoordinateSystemFactory().CreateFromWkt(projectionString);
        }

        public static bool IsGeographical(string projectionString)
        {
            return Parse(projectionString) is GeographicCoordinateSystem;
        }

        public static string ProjectionShortName(string projectionString)
        {
            return Parse(projectionString).Name;
        }

        /// <summary>Central meridian and latitude of origin; 0, 0 for a geographic system.</summary>
        public static void ProjectionOrigin(string projectionString, out double lon, out double lat)
        {
            ProjectedCoordinateSystem pcs = Parse(projectionString) as ProjectedCoordinateSystem;
            lon = pcs == null ? 0 : Parameter(pcs, "central_meridian");
            lat = pcs == null ? 0 : Parameter(pcs, "latitude_of_origin");
        }

        private static double Parameter(ProjectedCoordinateSystem pcs, string name)
        {
            for (int i = 0; i < pcs.Projection.NumParameters; i++)
            {
                ProjectionParameter parameter = pcs.Projection.GetParameter(i);
                if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return parameter.Value;
                }
            }
            return 0;
        }

        public void Geo2Proj(double lon, double lat, out double x, out double y)
        {
            x = lon;
            y = lat;
            if (_geo2Proj != null)
            {
                _geo2Proj.Transform(ref x, ref y);
            }
        }

        public void Proj2Geo(double x, double y, out double lon, out double lat)
        {
            lon = x;
            lat = y;
            if (_proj2Geo != null)
            {
                _proj2Geo.Transform(ref lon, ref lat);
            }
        }

        /// <summary>Meridian convergence in degrees: the angle from true north to grid north.</summary>
        public double GetConvergence(double lon, double lat)
        {
            double x1, y1, x2, y2;
            Geo2Proj(lon, lat, out x1, out y1);
            Geo2Proj(lon, lat + 1e-5, out x2, out y2);
            return -Math.Atan2(x2 - x1, y2 - y1) * 180.0 / Math.PI;
        }
    }
}

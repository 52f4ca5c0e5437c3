/*
 * Stand-in for Reprojector of the maker's projection library LANNOLOR.Projections: converts
 * between two coordinate systems in three stages, the source's inverse projection, the datum step
 * (ProjNET's) and the target's projection, with only the members that the library calls.
 */
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.Projections
{
    public class Reprojector
    {
        public enum ConversionType
        {
            Full,
            ProjectionsOnly,
            DatumConversionOnly,
            ReorientationOnly
        }

        private readonly MapProjection _source;
        private readonly MapProjection _target;
        private readonly MathTransform _datum;
        private readonly MathTransform _inverseDatum;
        private bool _bypassDatum;

        public ConversionType TypeOfConversion { get; set; }

        public Reprojector(string sourceProjectionString, string targetProjectionString)
        {
            _source = new MapProjection(sourceProjectionString, true);
            _target = new MapProjection(targetProjectionString, true);
            var factory = new CoordinateTransformationFactory();
            _datum = factory.CreateFromCoordinateSystems(_source.Geographic, _target.Geographic).MathTransform;
            _inverseDatum = factory.CreateFromCoordinateSystems(_target.Geographic, _source.Geographic).MathTransform;
            TypeOfConversion = ConversionType.Full;
        }

        public void BypassDatumConversions()
        {
            _bypassDatum = true;
        }

        private bool UsesDatum
        {
            get { return !_bypassDatum && (TypeOfConversion == ConversionType.Full || TypeOfConversion == ConversionType.DatumConversionOnly); }
        }

        private bool UsesSource
        {
            get { return TypeOfConversion != ConversionType.DatumConversionOnly; }
        }

        private bool UsesTarget
        {
            get { return TypeOfConversion == ConversionType.Full || TypeOfConversion == ConversionType.ProjectionsOnly; }
        }

        public void Convert(ref double x, ref double y)
        {
            if (UsesSource) _source.Proj2Geo(x, y, out x, out y);
            if (UsesDatum) _datum.Transform(ref x, ref y);
            if (UsesTarget) _target.Geo2Proj(x, y, out x, out y);
        }

        public void InvConvert(ref double x, ref double y)
        {
            if (UsesTarget) _target.Proj2Geo(x, y, out x, out y);
            if (UsesDatum) _inverseDatum.Transform(ref x, ref y);
            if (UsesSource) _source.Geo2Proj(x, y, out x, out y);
        }
    }
}

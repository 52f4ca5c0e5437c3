/*
 * Stand-in for the grid reprojector of the maker's projection library LANNOLOR.Projections: maps
 * each element of a target grid to the nearest element of a source grid and copies pixel bytes,
 * with only the members that the library calls. A grid's origin (LonOrigin, LatOrigin) is its
 * lower-left corner; data row 0 is the top row, as in bitmap data.
 */
using System;

namespace LANNOLOR.Projections.GridReprojector
{
    public class GridInfo
    {
        public double Dx { get; set; }
        public double Dy { get; set; }
        public bool ElementCenterValues { get; set; }
        public double LatOrigin { get; set; }
        public double LonOrigin { get; set; }
        public double Orientation { get; set; }
        public bool OriginInFirstElementCenter { get; set; }
        public string ProjectionString { get; set; }
        public double X0 { get; set; }
        public double Y0 { get; set; }
        public int XCount { get; set; }
        public int YCount { get; set; }
    }

    public class GridReprojector
    {
        private readonly GridInfo _source;
        private GridInfo _target;
        private int[] _sourceElements;

        public bool DoInterpolate { get; set; }
        public Reprojector Reprojector { get; private set; }

        public GridReprojector(GridInfo source)
        {
            _source = source;
        }

        public void SetTarget(GridInfo target)
        {
            _target = target;
            Reprojector = new Reprojector(_source.ProjectionString, target.ProjectionString);
        }

        /// <summary>Finds for each target element the nearest source element, or -1 outside the source.</summary>
        public void Initialize(bool useOldStep0)
        {
            Axes source = new Axes(_source);
            Axes target = new Axes(_target);
            _sourceElements = new int[_target.XCount * _target.YCount];

            for (int r = 0; r < _target.YCount; r++)
            {
                for (int c = 0; c < _target.XCount; c++)
                {
                    double x, y;
                    target.ToProjection(_target.X0 + (c + 0.5) * _target.Dx, _target.Y0 + (_target.YCount - 1 - r + 0.5) * _target.Dy, out x, out y);
                    Reprojector.InvConvert(ref x, ref y);
                    double u, v;
                    source.FromProjection(x, y, out u, out v);
                    int sc = (int)Math.Floor((u - _source.X0) / _source.Dx);
                    int sr = _source.YCount - 1 - (int)Math.Floor((v - _source.Y0) / _source.Dy);
                    bool inside = sc >= 0 && sc < _source.XCount && sr >= 0 && sr < _source.YCount;
                    _sourceElements[r * _target.XCount + c] = inside ? sr * _source.XCount + sc : -1;
                }
            }
        }

        public void ConvertBitmapData(byte[] source, byte[] target)
        {
            int sourceBytes = source.Length / (_source.XCount * _source.YCount);
            int targetBytes = target.Length / (_target.XCount * _target.YCount);

            for (int i = 0; i < _sourceElements.Length; i++)
            {
                if (_sourceElements[i] >= 0)
                {
                    Buffer.BlockCopy(source, _sourceElements[i] * sourceBytes, target, i * targetBytes, Math.Min(sourceBytes, targetBytes));
                }
            }
        }

        /// <summary>A grid's axes: its origin in projection units, turned by Orientation less the convergence there.</summary>
        private class Axes
        {
            private readonly double _x0, _y0, _cos, _sin;

            public Axes(GridInfo grid)
            {
                MapProjection projection = new MapProjection(grid.ProjectionString, true);
                projection.Geo2Proj(grid.LonOrigin, grid.LatOrigin, out _x0, out _y0);
                double angle = (grid.Orientation - projection.GetConvergence(grid.LonOrigin, grid.LatOrigin)) * Math.PI / 180.0;
                _cos = Math.Cos(angle);
                _sin = Math.Sin(angle);
            }

            public void ToProjection(double u, double v, out double x, out double y)
            {
                x = _x0 + u * _cos + v * _sin;
                y = _y0 - u * _sin + v * _cos;
            }

            public void FromProjection(double x, double y, out double u, out double v)
            {
                u = (x - _x0) * _cos - (y - _y0) * _sin;
                v = (x - _x0) * _sin + (y - _y0) * _cos;
            }
        }
    }
}

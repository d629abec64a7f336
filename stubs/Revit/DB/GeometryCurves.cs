// Stand-in of the host API (Revit), used to build and run the add-in here.
using RvtArg = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve : GeometryObject
    {
        internal const double Tol = 1e-9;
        internal const double ShortCurveTolerance = 1.0 / 256;
        internal const double VertexTolerance = 0.0005233832795; // the host's Application.VertexTolerance
        internal double P0, P1;          // raw end parameters (bound) or the curve's natural range
        internal bool Bound = true;

        public Reference Reference { get; internal set; }
        public bool IsBound => Bound;
        public double Length => Bound ? Math.Abs(P1 - P0) * Scale : double.PositiveInfinity;
        /// <summary>
        /// ApproximateLength gives the exact Length in this stub, while Revit documents its value
        /// as an approximation that may differ slightly from Length.
        /// </summary>
        public double ApproximateLength => Length;
        public double GetEndParameter(int i) => Bound ? (i == 0 ? P0 : P1) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
        public XYZ GetEndPoint(int i)
        {
            if (i != 0 && i != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return At(GetEndParameter(i));
        }
        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? P0 + parameter * (P1 - P0) : parameter);
        public Curve Clone() => (Curve)MemberwiseClone();
        public double Distance(XYZ point) => Project(point).Distance;
        public IntersectionResult Project(XYZ point)
        {
            double t = Closest(point);
            XYZ p = At(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            if (this is Line a && curve is Line b) return LineLine(a, b, resultArray);
            Arc k = curve as Arc ?? (Arc)this;
            Curve o = ReferenceEquals(k, curve) ? this : curve;
            IEnumerable<XYZ> hits;
            if (o is Line l && Math.Abs(l.Direction.DotProduct(k.Normal)) < Tol) // line parallel to the arc's plane
                hits = k.PlaneHits(l.Origin, l.Direction.CrossProduct(k.Normal).Normalize()).Select(k.At).Where(p => l.ParamOf(p) != null);
            else if (o is Arc m && m.Normal.CrossProduct(k.Normal).IsZeroLength())
            {   // coplanar circles meet on their radical plane (arcs of one centre count as disjoint)
                XYZ d = k.Center - m.Center;
                double len = d.GetLength(), x = (len * len + m.Radius * m.Radius - k.Radius * k.Radius) / (2 * len);
                hits = Math.Abs(d.DotProduct(k.Normal)) > Tol || len < Tol ? new XYZ[0]
                    : m.PlaneHits(m.Center + d / len * x, d / len).Select(m.At).Where(p => k.ParamOf(p) != null);
            }
            else hits = o.PlaneHits(k.Center, k.Normal).Select(o.At).Where(p => k.ParamOf(p) != null);
            var seen = new List<XYZ>();
            foreach (XYZ p in hits)
                if (seen.All(q => q.DistanceTo(p) > 1e-6)) { seen.Add(p); resultArray.Append(new IntersectionResult { XYZPoint = p, Parameter = Closest(p) }); }
            if (resultArray.IsEmpty) { resultArray = null; return SetComparisonResult.Disjoint; }
            return SetComparisonResult.Overlap;
        }

        private static SetComparisonResult LineLine(Line a, Line b, IntersectionResultArray res)
        {
            XYZ w = b.Origin - a.Origin, n = a.Direction.CrossProduct(b.Direction);
            void Add(double t, double s) => res.Append(new IntersectionResult { XYZPoint = a.At(t), Parameter = t, UVPoint = new UV(t, s) });
            if (n.GetLength() < Tol)
            {
                if (w.CrossProduct(a.Direction).GetLength() > Tol) return SetComparisonResult.Disjoint;
                if (!a.Bound && !b.Bound) return SetComparisonResult.Equal;
                double a0 = a.Bound ? a.P0 : double.NegativeInfinity, a1 = a.Bound ? a.P1 : double.PositiveInfinity;
                double s0 = b.Bound ? (b.At(b.P0) - a.Origin).DotProduct(a.Direction) : double.NegativeInfinity;
                double s1 = b.Bound ? (b.At(b.P1) - a.Origin).DotProduct(a.Direction) : double.PositiveInfinity;
                double b0 = Math.Min(s0, s1), b1 = Math.Max(s0, s1), lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
                if (hi < lo - Tol) return SetComparisonResult.Disjoint;
                if (a.Bound && b.Bound && Math.Abs(a0 - b0) <= Tol && Math.Abs(a1 - b1) <= Tol) return SetComparisonResult.Equal;
                if (hi - lo <= Tol) { Add(lo, b.ParamOf(a.At(lo)) ?? 0); return SetComparisonResult.Subset; }
                if (a0 >= b0 - Tol && a1 <= b1 + Tol) return SetComparisonResult.Subset;
                if (b0 >= a0 - Tol && b1 <= a1 + Tol) return SetComparisonResult.Superset;
                Add(lo, b.ParamOf(a.At(lo)) ?? 0); Add(hi, b.ParamOf(a.At(hi)) ?? 0);
                return SetComparisonResult.Overlap;
            }
            double nn = n.DotProduct(n);
            double ta = w.CrossProduct(b.Direction).DotProduct(n) / nn, tb = w.CrossProduct(a.Direction).DotProduct(n) / nn;
            if (a.At(ta).DistanceTo(b.At(tb)) > Tol || a.ParamOf(a.At(ta)) == null || b.ParamOf(b.At(tb)) == null) return SetComparisonResult.Disjoint;
            Add(ta, tb);
            return SetComparisonResult.Overlap;
        }

        public Curve CreateTransformed(Transform t) { var c = Transformed(t); c.Reference = null; return c; }
        /// <summary>Points along the curve: the two ends of a line, 24 steps along an arc.</summary>
        public IList<XYZ> Tessellate()
        {
            // The point count is fixed here: every arc gives 25 points whatever its size. Revit
            // instead chooses the number of points so they stay within its tessellation tolerance,
            // so larger arcs get more points there.
            int n = this is Line ? 1 : 24;
            return Enumerable.Range(0, n + 1).Select(i => At(P0 + (P1 - P0) * i / n)).ToList();
        }
        internal override GeometryObject TransformedBy(Transform t) => CreateTransformed(t);

        internal virtual double Scale => 1;
        internal abstract XYZ At(double raw);
        internal abstract double Closest(XYZ p);
        /// <summary>Raw parameters (within bounds) where the curve crosses the plane; none if it lies in or parallel to it.</summary>
        internal abstract IEnumerable<double> PlaneHits(XYZ origin, XYZ normal);
        /// <summary>Raw parameter of a point on the curve (within bounds), or null.</summary>
        internal abstract double? ParamOf(XYZ p);
        internal abstract Curve Transformed(Transform t);
    }

    public partial class Line : Curve
    {
        private Line(XYZ origin, XYZ dir) { Origin = origin; Direction = dir; }
        public XYZ Origin { get; }
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            Line l = Seg(endpoint1, endpoint2);
            return l?.Length >= ShortCurveTolerance ? l : throw new RvtArg("Curve length is too small for Revit's tolerance.");
        }
        // segment without the short-curve check; null when the points coincide
        internal static Line Seg(XYZ a, XYZ b)
        {
            double len = a.DistanceTo(b);
            return len < Tol ? null : new Line(a, (b - a) / len) { P0 = 0, P1 = len };
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new RvtArg("direction has zero length.");
            return new Line(origin, direction.Normalize()) { Bound = false };
        }

        internal override XYZ At(double t) => Origin + Direction * t;
        internal override double Closest(XYZ p)
        {
            double t = (p - Origin).DotProduct(Direction);
            return Bound ? Math.Clamp(t, P0, P1) : t;
        }
        internal override IEnumerable<double> PlaneHits(XYZ o, XYZ n)
        {
            double den = Direction.DotProduct(n);
            if (Math.Abs(den) < Tol) yield break;
            double t = (o - Origin).DotProduct(n) / den;
            if (!Bound || t >= P0 - Tol && t <= P1 + Tol) yield return t;
        }
        internal override double? ParamOf(XYZ p)
        {
            double t = (p - Origin).DotProduct(Direction);
            if (At(t).DistanceTo(p) > Tol || Bound && (t < P0 - Tol || t > P1 + Tol)) return null;
            return t;
        }
        internal override Curve Transformed(Transform t) =>
            new Line(t.OfPoint(Origin), t.OfVector(Direction).Normalize()) { P0 = P0, P1 = P1, Bound = Bound };
    }

    public partial class Arc : Curve
    {
        private Arc(XYZ center, XYZ x, XYZ y, double radius, double start, double end)
        {
            Center = center; XDirection = x.Normalize(); YDirection = y.Normalize(); Radius = radius;
            Normal = XDirection.CrossProduct(YDirection).Normalize(); P0 = start; P1 = end;
        }
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ Normal { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle - startAngle <= 0) throw new RvtArg("The radius or angles are invalid.");
            if (radius * Math.Min(endAngle - startAngle, 2 * Math.PI) < ShortCurveTolerance) throw new RvtArg("Curve length is too small for Revit's tolerance.");
            return new Arc(center, xAxis, yAxis, radius, startAngle, Math.Min(endAngle, startAngle + 2 * Math.PI));
        }
        /// <summary>Arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - end1, b = pointOnArc - end1, axb = a.CrossProduct(b);
            if (axb.GetLength() < Tol || end0.DistanceTo(end1) < ShortCurveTolerance) throw new RvtArg("The points are collinear or coincident.");
            XYZ c = end1 + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / (2 * axb.DotProduct(axb));
            XYZ n = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize(), x = (end0 - c).Normalize();
            var arc = new Arc(c, x, n.CrossProduct(x), c.DistanceTo(end0), 0, 0);
            arc.P1 = x.AngleOnPlaneTo(end1 - c, n);
            return arc;
        }

        internal override double Scale => Radius;
        internal override XYZ At(double a) => Center + (XDirection * Math.Cos(a) + YDirection * Math.Sin(a)) * Radius;
        private double Angle(XYZ p)
        {   // angle of p in [P0, P0 + 2π)
            XYZ v = p - Center;
            double a = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            return P0 + ((a - P0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        }
        internal override double Closest(XYZ p)
        {
            double a = Angle(p);
            if (a <= P1) return a;
            return At(P0).DistanceTo(p) <= At(P1).DistanceTo(p) ? P0 : P1;
        }
        internal override IEnumerable<double> PlaneHits(XYZ o, XYZ n)
        {
            double k = XDirection.DotProduct(n), m = YDirection.DotProduct(n), r = Math.Sqrt(k * k + m * m);
            if (r < Tol) yield break;
            double c = -(Center - o).DotProduct(n) / (Radius * r);
            if (Math.Abs(c) > 1 + Tol) yield break;
            double phi = Math.Atan2(m, k), d = Math.Acos(Math.Clamp(c, -1, 1));
            foreach (double a in d < Tol ? new[] { phi } : new[] { phi - d, phi + d })
                if (ParamOf(At(a)) is double t) yield return t;
        }
        internal override double? ParamOf(XYZ p)
        {
            XYZ v = p - Center;
            if (Math.Abs(v.DotProduct(Normal)) > Tol || Math.Abs(v.GetLength() - Radius) > Tol) return null;
            double a = Angle(p);
            if (a <= P1 + Tol / Radius) return a;
            return a >= P0 + 2 * Math.PI - Tol / Radius ? P0 : null;
        }
        internal override Curve Transformed(Transform t) =>
            new Arc(t.OfPoint(Center), t.OfVector(XDirection), t.OfVector(YDirection), Radius, P0, P1);
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }
        public void Append(Curve curve)
        {
            if (!curve.IsBound) throw new RvtArg("The curve is unbound.");
            if (_curves.Count > 0 && _curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > Curve.VertexTolerance)
                throw new RvtArg("The curve is not contiguous with the previous curve of the loop.");
            _curves.Add(curve);
        }
        public int NumberOfCurves() => _curves.Count;
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop.Select(c => c.CreateTransformed(transform)).ToList());
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public bool IsOpen() => _curves.Count == 0 || _curves[^1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > Curve.VertexTolerance;
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArray : System.Collections.IEnumerable
    {
        private readonly List<Curve> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve this[int index] => _items[index];
        public void Append(Curve c) => _items.Add(c);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class CurveArrArray : System.Collections.IEnumerable
    {
        private readonly List<CurveArray> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public CurveArray this[int index] => _items[index];
        public void Append(CurveArray c) => _items.Add(c);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

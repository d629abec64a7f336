// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public partial class GeometryObject
    {
        internal GeometryObject() { }
        internal virtual GeometryObject TransformedBy(Transform t) => this;
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public GeometryElement GetTransformed(Transform t) => new GeometryElement(_items.Select(o => o.TransformedBy(t)));
        internal override GeometryObject TransformedBy(Transform t) => GetTransformed(t);
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbol = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbol;
        public GeometryElement GetInstanceGeometry() => _symbol.GetTransformed(Transform);
        internal override GeometryObject TransformedBy(Transform t) => new GeometryInstance(_symbol, t.Multiply(Transform));
    }

    public partial class Solid : GeometryObject
    {
        private Transform _frame;
        private XYZ _min, _max;
        private Func<int, Reference> _faceRef;
        internal Solid() { }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        public double Volume { get; private set; }
        public double SurfaceArea => Faces.Cast<Face>().Sum(f => f.Area);

        /// <summary>Box solid: faces 0:-X 1:+X 2:-Y 3:+Y 4:-Z 5:+Z of the local frame, face i's Reference = faceRef(i).</summary>
        internal static Solid Box(Transform frame, XYZ min, XYZ max, Func<int, Reference> faceRef)
        {
            var s = new Solid { _frame = frame, _min = min, _max = max, _faceRef = faceRef };
            XYZ d = max - min;
            XYZ P(double x, double y, double z) => frame.OfPoint(new XYZ(x, y, z));
            XYZ ex = frame.BasisX, ey = frame.BasisY, ez = frame.BasisZ;
            var faces = new (XYZ o, XYZ u, XYZ v, double w, double h)[]
            {
                (P(min.X, max.Y, min.Z), -ey, ez, d.Y, d.Z), (P(max.X, min.Y, min.Z), ey, ez, d.Y, d.Z),
                (P(min.X, min.Y, min.Z), ex, ez, d.X, d.Z), (P(max.X, max.Y, min.Z), -ex, ez, d.X, d.Z),
                (P(min.X, max.Y, min.Z), ex, -ey, d.X, d.Y), (P(min.X, min.Y, max.Z), ex, ey, d.X, d.Y),
            };
            for (int i = 0; i < 6; i++)
                s.Faces.Append(new PlanarFace(faces[i].o, faces[i].u, faces[i].v, faces[i].w, faces[i].h) { Reference = faceRef?.Invoke(i) });
            foreach (var f in new[] { s.Faces[4], s.Faces[5] }) // bottom and top rims
                foreach (Curve c in f.Rim()) s.Edges.Append(new Edge(c));
            for (int i = 0; i < 4; i++) // verticals
            {
                XYZ b = P(i % 3 == 0 ? min.X : max.X, i < 2 ? min.Y : max.Y, min.Z);
                if (Line.Seg(b, b + ez * d.Z) is Line l) s.Edges.Append(new Edge(l));
            }
            s.Volume = d.X * d.Y * d.Z * Math.Abs(frame.Determinant);
            return s;
        }
        internal override GeometryObject TransformedBy(Transform t) => Box(t.Multiply(_frame), _min, _max, _faceRef);
        public XYZ ComputeCentroid() => _frame.OfPoint((_min + _max) / 2);
    }

    /// <summary>Every face here is a planar rectangle: point(u,v) = Origin + u·XVector + v·YVector, 0≤u≤W, 0≤v≤H.</summary>
    public abstract partial class Face : GeometryObject
    {
        internal const double Tol = 1e-9;
        internal XYZ O, U, V, N;
        internal double W, H;
        public Reference Reference { get; internal set; }
        public double Area => W * H;
        public XYZ Evaluate(UV p) => O + U * p.U + V * p.V;
        public XYZ ComputeNormal(UV p) => N;
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, W, H);
        public bool IsInside(UV p) => p.U >= -Tol && p.U <= W + Tol && p.V >= -Tol && p.V <= H + Tol;
        internal UV UVOf(XYZ p) => new UV((p - O).DotProduct(U), (p - O).DotProduct(V));

        public IntersectionResult Project(XYZ point)
        {
            UV uv = UVOf(point);
            if (!IsInside(uv)) return null;
            return new IntersectionResult { XYZPoint = Evaluate(uv), UVPoint = uv, Distance = Math.Abs((point - O).DotProduct(N)) };
        }

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            bool inPlane = curve is Line l ? Math.Abs(l.Direction.DotProduct(N)) < Tol && Math.Abs((l.Origin - O).DotProduct(N)) < Tol
                : curve is Arc a && a.Normal.CrossProduct(N).IsZeroLength() && Math.Abs((a.Center - O).DotProduct(N)) < Tol;
            if (inPlane)
                return (curve is Line ln ? ClipsLine(ln) : Enumerable.Range(0, 65).Any(i => IsInside(UVOf(curve.Evaluate(i / 64.0, true)))))
                    ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            var arr = new IntersectionResultArray();
            foreach (double t in curve.PlaneHits(O, N))
            {
                XYZ p = curve.At(t);
                UV uv = UVOf(p);
                if (IsInside(uv)) arr.Append(new IntersectionResult { XYZPoint = p, UVPoint = uv, Parameter = t });
            }
            if (arr.IsEmpty) return SetComparisonResult.Disjoint;
            results = arr;
            return SetComparisonResult.Overlap;
        }

        // Liang-Barsky clip of a coplanar line against the rectangle.
        private bool ClipsLine(Line l)
        {
            double lo = l.IsBound ? l.P0 : double.NegativeInfinity, hi = l.IsBound ? l.P1 : double.PositiveInfinity;
            UV o = UVOf(l.Origin);
            double du = l.Direction.DotProduct(U), dv = l.Direction.DotProduct(V);
            foreach (var (p0, dp, max) in new[] { (o.U, du, W), (o.V, dv, H) })
            {
                if (Math.Abs(dp) < Tol) { if (p0 < -Tol || p0 > max + Tol) return false; continue; }
                double t1 = (-Tol - p0) / dp, t2 = (max + Tol - p0) / dp;
                lo = Math.Max(lo, Math.Min(t1, t2)); hi = Math.Min(hi, Math.Max(t1, t2));
            }
            return lo <= hi;
        }

        internal IEnumerable<Curve> Rim()
        {
            XYZ a = O, b = O + U * W, c = b + V * H, d = O + V * H;
            return new[] { Line.Seg(a, b), Line.Seg(b, c), Line.Seg(c, d), Line.Seg(d, a) }.Where(l => l != null);
        }
    }

    public partial class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, double width, double height)
        {
            O = origin; U = xVector.Normalize(); V = yVector.Normalize(); N = U.CrossProduct(V).Normalize(); W = width; H = height;
        }
        public XYZ Origin => O;
        public XYZ FaceNormal => N;
        public XYZ XVector => U;
        public XYZ YVector => V;

        /// <summary>Distance along a unit ray to where it meets this face within its bounds (either side), or null.</summary>
        internal double? RayHit(XYZ origin, XYZ dir)
        {
            double den = dir.DotProduct(N);
            if (Math.Abs(den) < Tol) return null;
            double t = (O - origin).DotProduct(N) / den;
            return t >= -Tol && IsInside(UVOf(origin + dir * t)) ? Math.Max(t, 0) : null;
        }
    }

    public partial class Edge : GeometryObject
    {
        private readonly Curve _curve;
        internal Edge(Curve curve) { _curve = curve; }
        public Reference Reference { get; internal set; }
        /// <summary>
        /// Like Curve.ApproximateLength in this stub, this returns the exact length of the edge's
        /// curve, not the approximation Revit documents.
        /// </summary>
        public double ApproximateLength => _curve.Length;
        public Curve AsCurve() => _curve.Clone();
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
    }

    public partial class FaceArray : System.Collections.IEnumerable
    {
        private readonly List<Face> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face this[int index] => _items[index];
        public void Append(Face f) => _items.Add(f);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class EdgeArray : System.Collections.IEnumerable
    {
        private readonly List<Edge> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge this[int index] => _items[index];
        public void Append(Edge e) => _items.Add(e);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Globalization;
using RvtArg = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double s) => this * s;
        public XYZ Divide(double s) => this / s;
        public XYZ Negate() => -this;

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ m, XYZ r) => DotProduct(m.CrossProduct(r));
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public XYZ Normalize() => IsZeroLength() ? Zero : this / GetLength();
        public double AngleTo(XYZ o) => Math.Atan2(CrossProduct(o).GetLength(), DotProduct(o));
        /// <summary>Angle from this to <paramref name="right"/>, counterclockwise about normal, in [0, 2π).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            double a = Math.Atan2(normal.Normalize().DotProduct(CrossProduct(right)), DotProduct(right));
            return a < 0 ? a + 2 * Math.PI : a;
        }
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance)
        {
            if (o == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("source");
            if (tolerance < 0) throw new RvtArg("tolerance is less than 0.");
            return Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
    }

    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator -(UV a) => new UV(-a.U, -a.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator *(double s, UV a) => a * s;
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);
        public double DistanceTo(UV o) => Math.Sqrt((U - o.U) * (U - o.U) + (V - o.V) * (V - o.V));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9})", U, V);
    }

    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        internal Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX)
                                  && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);

        public static Transform CreateTranslation(XYZ v) { var t = Identity; t.Origin = v; return t; }
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ R(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform(XYZ.Zero, R(XYZ.BasisX), R(XYZ.BasisY), R(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                XYZ M(XYZ v) => new XYZ(r0.DotProduct(v), r1.DotProduct(v), r2.DotProduct(v));
                return new Transform(-M(Origin), M(XYZ.BasisX), M(XYZ.BasisY), M(XYZ.BasisZ));
            }
        }
    }

    public partial class Plane
    {
        private Plane(XYZ origin, XYZ x, XYZ y) { Origin = origin; XVec = x; YVec = y; Normal = x.CrossProduct(y).Normalize(); }
        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new RvtArg("normal has zero length.");
            XYZ n = normal.Normalize();
            // Arbitrary-axis rule: X = BasisY x N near the Z axis, else BasisZ x N.
            XYZ x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? XYZ.BasisY : XYZ.BasisZ).CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            if (!basisX.IsUnitLength() || !basisY.IsUnitLength() || Math.Abs(basisX.DotProduct(basisY)) > 1e-9)
                throw new RvtArg("basisX and basisY must be orthonormal.");
            return new Plane(origin, basisX, basisY);
        }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public partial class Outline : IDisposable
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            if (minimumPoint == null || maximumPoint == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            MinimumPoint = minimumPoint; MaximumPoint = maximumPoint;
        }
        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
        public bool Contains(XYZ p, double tolerance) => !IsEmpty && Enumerable.Range(0, 3).All(i =>
            p[i] >= MinimumPoint[i] - tolerance && p[i] <= MaximumPoint[i] + tolerance);
        public bool Intersects(Outline o, double tolerance) => !IsEmpty && !o.IsEmpty && Enumerable.Range(0, 3).All(i =>
            MinimumPoint[i] <= o.MaximumPoint[i] + tolerance && o.MinimumPoint[i] <= MaximumPoint[i] + tolerance);
        /// <summary>
        /// Dispose does nothing in this stub, unlike Revit's Outline, which releases the native
        /// object it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum SetComparisonResult { LeftEmpty = 1, RightEmpty = 2, BothEmpty = 3, Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public partial class IntersectionResultArray : System.Collections.IEnumerable
    {
        private readonly List<IntersectionResult> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult this[int index] => _items[index];
        public void Append(IntersectionResult r) => _items.Add(r);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

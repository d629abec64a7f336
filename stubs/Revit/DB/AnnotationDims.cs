// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType
    {
        Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6,
    }

    public partial class DimensionType : ElementType
    {
        internal DimensionStyleType styleType = DimensionStyleType.Linear;
        public DimensionStyleType StyleType => styleType;
    }

    public partial class SpotDimensionType : DimensionType
    {
        /// <summary>
        /// Every SpotDimensionType made here reports SpotElevation. In Revit, spot coordinate and
        /// spot slope types report their own style types.
        /// </summary>
        public SpotDimensionType() { styleType = DimensionStyleType.SpotElevation; }
    }

    /// <summary>A linear dimension: references sorted along its line, at positions t (feet along Dir from Start).</summary>
    public partial class Dimension : Element
    {
        internal List<Reference> refs = new();
        internal List<double> ts = new();
        internal XYZ Start, Dir;

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Dimensions;
        internal XYZ At(double t) => Start + Dir * t;

        public View View => Document?.GetElement(OwnerViewId) as View;
        public DimensionType DimensionType
        {
            get => Document?.GetElement(GetTypeId()) as DimensionType;
            set => ChangeTypeId(value.Id);
        }
        public ReferenceArray References
        {
            get { var a = new ReferenceArray(); refs.ForEach(a.Append); return a; }
        }
        public virtual int NumberOfSegments => refs.Count > 2 ? refs.Count - 1 : 0;
        public DimensionSegmentArray Segments
        {
            get
            {
                var a = new DimensionSegmentArray();
                for (int i = 0; i < NumberOfSegments; i++) a.Items.Add(new DimensionSegment(this, i));
                return a;
            }
        }
        public Curve Curve => Line.CreateUnbound(Start, Dir);
        public virtual double? Value => NumberOfSegments == 0 ? ts[^1] - ts[0] : null;
        public virtual string ValueString => Value is double v ? UnitUtils.Format(Document, v) : null;
        public virtual XYZ Origin => At((ts[0] + ts[^1]) / 2);

        /// <summary>Deleting a referenced element deletes the dimension when fewer than two references would remain.</summary>
        internal override bool DependsOn(ElementId id) => refs.Any(r => r.ElementId == id) && refs.Count(r => r.ElementId != id) < 2;

        internal override string Describe() =>
            $"segments=[{string.Join(", ", Enumerable.Range(0, ts.Count - 1).Select(i => UnitUtils.Format(Document, ts[i + 1] - ts[i])))}]"
            + (View != null ? " view=" + View.Name : "");

        /// <summary>Builds a dimension along the line through the references, sorted by their positions (no document yet).</summary>
        internal static Dimension Build(Document doc, View view, Line line, IEnumerable<Reference> references, ElementId typeId)
        {
            if (view == null || line == null || references == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            XYZ start = line.GetEndPoint(0), dir = line.Direction.Normalize();
            var sorted = references.Select(r => (r, t: Position(doc, r, start, dir))).OrderBy(p => p.t).ToList();
            if (sorted.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid number of references: a dimension needs at least two.");
            return new Dimension
            {
                refs = sorted.Select(p => p.r).ToList(), ts = sorted.Select(p => p.t).ToList(), Start = start, Dir = dir,
                OwnerViewId = view.Id, typeId = typeId,
            };
        }

        /// <summary>Where a reference meets a line through origin along unit dir (as a distance along dir); throws when it cannot be measured along it.</summary>
        internal static double Position(Document doc, Reference r, XYZ origin, XYZ dir)
        {
            Element e = doc.GetElement(r) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not to an element of the document.");
            var g = e.GetGeometryObjectFromReference(r);
            if (g is Face f)
            {
                if (f is not PlanarFace pf || pf.FaceNormal.CrossProduct(dir).GetLength() > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The face reference of element {e.Id} is not perpendicular to the dimension line.");
                return (pf.Origin - origin).DotProduct(dir);
            }
            Curve c = (g as Edge)?.AsCurve() ?? g as Curve ?? (e as CurveElement)?.curve;
            if (c != null)
            {
                if (c is not Line l || Math.Abs(l.Direction.DotProduct(dir)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The curve of element {e.Id} is not perpendicular to the dimension line.");
                return (l.GetEndPoint(0) - origin).DotProduct(dir);
            }
            if (e is Level lv)
            {
                if (Math.Abs(dir.Z) < 1 - 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"Level {e.Id} is not perpendicular to the dimension line.");
                return (lv.Elevation - origin.Z) * dir.Z;
            }
            if (r.GlobalPoint != null) return (r.GlobalPoint - origin).DotProduct(dir);
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The reference to element {e.Id} cannot be dimensioned.");
        }
    }

    public partial class DimensionSegment
    {
        readonly Dimension dim;
        readonly int index;
        internal DimensionSegment(Dimension d, int i) { dim = d; index = i; }
        public double? Value => dim.ts[index + 1] - dim.ts[index];
        public string ValueString => UnitUtils.Format(dim.Document, Value.Value);
        public XYZ Origin => dim.At((dim.ts[index] + dim.ts[index + 1]) / 2);
    }

    public partial class DimensionSegmentArray : System.Collections.IEnumerable
    {
        internal readonly List<DimensionSegment> Items = new();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public DimensionSegment this[int index] => Items[index];
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A spot elevation: the height (Z) of its reference point.</summary>
    public partial class SpotDimension : Dimension
    {
        internal XYZ origin, bend, end, refPoint;
        internal bool hasLeader;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_SpotElevations;
        public override int NumberOfSegments => 0;
        public override double? Value => refPoint.Z;
        public override XYZ Origin => origin;
        public bool HasLeader => hasLeader;
        public XYZ LeaderEndPosition => end;
        internal override string Describe() =>
            $"point={AnnotationUtil.Pt(refPoint)} elevation={UnitUtils.Format(Document, refPoint.Z)}" + (View != null ? " view=" + View.Name : "");
    }
}

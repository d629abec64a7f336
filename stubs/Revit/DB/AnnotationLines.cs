// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    /// <summary>A model, detail or boundary line: its curve is its geometry (the box around it gives its bounding box).</summary>
    public partial class CurveElement : Element
    {
        /// <summary>Moving or turning a line moves its curve (ElementTransformUtils, groups).</summary>
        internal override void TransformBy(Transform t) => curve = curve.CreateTransformed(t);

        internal Curve curve;
        internal SketchPlane sketchPlane;
        internal BuiltInCategory cat = BuiltInCategory.OST_Lines;

        internal override BuiltInCategory DefaultCategory => cat;

        public Curve GeometryCurve
        {
            get { var c = curve.Clone(); c.Reference = new Reference(this, Reference.CurveRef); return c; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                Document?.Touch(this, Ends(value));
                curve = value.Clone();
            }
        }
        public SketchPlane SketchPlane => sketchPlane;

        internal override (Transform Frame, XYZ Min, XYZ Max)? Box
        {
            get
            {
                var pts = curve.Tessellate();
                return (Transform.Identity, new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                    new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[] { GeometryCurve });
        public override GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference != null && reference.FaceIndex < 0 ? GeometryCurve : null;

        internal override string Describe() =>
            Ends(curve) + (Document?.GetElement(OwnerViewId) is View v ? " view=" + v.Name : "");

        static string Ends(Curve c) => c is Arc a ? $"center={AnnotationUtil.Pt(a.Center)} radius={a.Radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}"
            : $"start={AnnotationUtil.Pt(c.GetEndPoint(0))} end={AnnotationUtil.Pt(c.GetEndPoint(1))}";

        /// <summary>A new (not yet added) line of the right class for the curve: ModelLine/ModelArc or DetailLine/DetailArc.</summary>
        internal static CurveElement Make(Curve c, bool detail, BuiltInCategory cat, ElementId ownerView, SketchPlane sp)
        {
            CurveElement e = detail ? (c is Line ? new DetailLine() : c is Arc ? new DetailArc() : new DetailCurve())
                : c is Line ? new ModelLine() : c is Arc ? new ModelArc() : new ModelCurve();
            e.curve = c.Clone();
            e.cat = cat;
            e.OwnerViewId = ownerView ?? ElementId.InvalidElementId;
            e.sketchPlane = sp;
            return e;
        }

        /// <summary>The level a horizontal sketch plane stands on (the highest at or below it).</summary>
        internal static ElementId LevelAt(Document doc, Plane p) =>
            p == null || Math.Abs(Math.Abs(p.Normal.Z) - 1) > 1e-9 ? ElementId.InvalidElementId
            : doc.All.OfType<Level>().Where(l => l.Elevation <= p.Origin.Z + 1e-6).OrderByDescending(l => l.Elevation)
                .Select(l => l.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
    }

    public partial class ModelCurve : CurveElement { }
    public partial class ModelLine : ModelCurve { }
    public partial class ModelArc : ModelCurve { }
    public partial class DetailCurve : CurveElement { }
    public partial class DetailLine : DetailCurve { }
    public partial class DetailArc : DetailCurve { }
}

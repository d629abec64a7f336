// Stand-in of the host API (Revit), used to build and run the add-in here.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType
    {
        CenterLeftRight = 0, CenterFrontBack = 1, CenterElevation = 2, Left = 3, Right = 4, Front = 5, Back = 6,
        Bottom = 7, Top = 8, StrongReference = 9, WeakReference = 10, NotAReference = 11,
    }

    public partial class Family : Element
    {
        internal BuiltInCategory cat;
        public Category FamilyCategory => Category.For(Document, cat);
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.All.OfType<FamilySymbol>().Where(s => s.familyId == Id).Select(s => s.Id).ToHashSet();
    }

    /// <summary>A family type: size of its instances' boxes, and whether its family has named references.</summary>
    public partial class FamilySymbol : ElementType
    {
        internal BuiltInCategory cat = BuiltInCategory.OST_GenericModel;
        internal ElementId familyId = ElementId.InvalidElementId;
        internal double width = 1, height = 1, depth;
        internal bool namedRefs, active = true;
        internal override BuiltInCategory DefaultCategory => cat;
        internal override bool DependsOn(ElementId id) => id == familyId;

        public Family Family => Document?.GetElement(familyId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => active;
        public void Activate() { if (!active) Document.Touch(this, "active=true"); active = true; }

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            var (w, h) = cat == BuiltInCategory.OST_Doors ? (BuiltInParameter.DOOR_WIDTH, BuiltInParameter.DOOR_HEIGHT)
                : cat == BuiltInCategory.OST_Windows ? (BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.WINDOW_HEIGHT)
                : (BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM);
            list.Add(new Parameter(this, "Width", w, StorageType.Double, () => width, v => width = (double)v));
            list.Add(new Parameter(this, "Height", h, StorageType.Double, () => height, v => height = (double)v));
        }
    }

    public partial class Instance : Element
    {
        internal override bool DependsOn(ElementId id) => id == GroupId;
        public Transform GetTransform() => Box is var (f, _, _) ? new Transform(f) : Transform.Identity;
        public Transform GetTotalTransform() => GetTransform();
    }

    /// <summary>
    /// A placed family type (door, window, column, furniture...): a box of the type's width along HandOrientation,
    /// depth along FacingOrientation (centred on the host wall's line), height from its point's z plus the sill.
    /// </summary>
    public partial class FamilyInstance : Instance
    {
        internal ElementId hostId = ElementId.InvalidElementId;
        internal double sill;
        internal double? height;

        internal override BuiltInCategory DefaultCategory => Symbol?.cat ?? BuiltInCategory.OST_GenericModel;
        internal override bool DependsOn(ElementId id) => id == hostId || base.DependsOn(id);

        public FamilySymbol Symbol { get => Document?.GetElement(typeId) as FamilySymbol; set => ChangeTypeId(value.Id); }
        /// <summary>The family type's name, as the host gives it.</summary>
        public override string Name => Symbol?.Name ?? "";
        public Element Host => Document?.GetElement(hostId);
        LocationPoint Lp => (LocationPoint)Location;
        public Room Room => Document?.All.OfType<Room>().FirstOrDefault(r => r.IsPointInRoom(Center));

        /// <summary>The host wall's exterior normal, else the instance's rotation turned a quarter from X.</summary>
        public XYZ FacingOrientation => Host is Wall { Line: not null } w ? w.Orientation
            : new XYZ(-Math.Sin(Lp.Rotation), Math.Cos(Lp.Rotation), 0);
        public XYZ HandOrientation => FacingOrientation.CrossProduct(XYZ.BasisZ);

        /// <summary>The location point, moved onto the host wall's line when hosted.</summary>
        internal XYZ Center
        {
            get
            {
                var p = Lp.Point;
                if (Host is not Wall { Line: { } l }) return p;
                var s = l.GetEndPoint(0);
                var d = new XYZ(l.Direction.X, l.Direction.Y, 0).Normalize();
                var q = s + d * (p - s).DotProduct(d);
                return new XYZ(q.X, q.Y, p.Z);
            }
        }

        /// <summary>Width, depth, height of the box.</summary>
        internal virtual (double W, double D, double H) Size
        {
            get
            {
                var s = Symbol;
                double w = s?.width ?? 1;
                double d = s?.depth > 0 ? s.depth : Host is Wall h && h.Width > 0 ? h.Width : w;
                return (w, d, height ?? s?.height ?? 1);
            }
        }

        /// <summary>Faces: 0 left, 1 right (along the hand), 2 front, 3 back (along the facing), 4 bottom, 5 top.</summary>
        internal override (Transform Frame, XYZ Min, XYZ Max)? Box
        {
            get
            {
                var (w, d, h) = Size;
                return (ElemUtil.Frame(Center, HandOrientation), new XYZ(-w / 2, -d / 2, sill), new XYZ(w / 2, d / 2, sill + h));
            }
        }

        /// <summary>The box face of the named reference when the family has named references; empty otherwise.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            int i = referenceType switch
            {
                FamilyInstanceReferenceType.Left => 0, FamilyInstanceReferenceType.Right => 1,
                FamilyInstanceReferenceType.Front => 2, FamilyInstanceReferenceType.Back => 3,
                FamilyInstanceReferenceType.Bottom => 4, FamilyInstanceReferenceType.Top => 5, _ => -1
            };
            return Symbol?.namedRefs == true && i >= 0 && Box != null ? new List<Reference> { new Reference(this, i) } : new List<Reference>();
        }

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Sill Height", BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, StorageType.Double, () => sill, v => sill = (double)v));
        }

        internal override string Describe() => $"point={ElemUtil.Pt(Lp.Point)}" + (Host != null ? " host=" + hostId : "")
            + (Lp.Rotation != 0 ? " rotation=" + ElemUtil.N(Lp.Rotation * 180 / Math.PI) : "");
    }

    /// <summary>A curtain wall mullion: a vertical box of its size (along, across its wall) and height.</summary>
    public partial class Mullion : FamilyInstance
    {
        internal double mw = 0.2, md = 0.4, mh = 10;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CurtainWallMullions;
        internal override (double W, double D, double H) Size => (mw, md, mh);
        public Curve LocationCurve
        {
            get { var c = Center; return Line.CreateBound(c + new XYZ(0, 0, sill), c + new XYZ(0, 0, sill + mh)); }
        }
    }

    /// <summary>A shape made of the given geometry objects.</summary>
    public partial class DirectShape : Element
    {
        internal List<GeometryObject> shape = new();
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.AddElement(new DirectShape { Category = Category.GetCategory(document, categoryId) });

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.Touch(this, "shape=" + string.Join(" ", shape.Select(o =>
                o is Curve c ? ElemUtil.Pt(c.GetEndPoint(0)) + "-" + ElemUtil.Pt(c.GetEndPoint(1)) : o.GetType().Name)));
            this.shape = shape.ToList();
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(shape);
        internal override void TransformBy(Transform t) => shape = shape.Select(o => o.TransformedBy(t)).ToList();
    }
}

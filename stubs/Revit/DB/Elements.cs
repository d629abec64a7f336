// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, Coreshaft = 5 }
    public enum ShellLayerType { Interior = 0, Exterior = 1 }

    /// <summary>Shared helpers of the element stand-ins.</summary>
    internal static class ElemUtil
    {
        internal static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        internal static string Pt(XYZ p) => AnnotationUtil.Pt(p);
        internal static string Pts(IEnumerable<XYZ> ps) => string.Join(" ", ps.Select(p => $"({N(p.X)}, {N(p.Y)})"));
        /// <summary>A frame at o whose X is the horizontal direction x, Y to its left, Z up.</summary>
        internal static Transform Frame(XYZ o, XYZ x) => new Transform(o, x, XYZ.BasisZ.CrossProduct(x), XYZ.BasisZ);
        /// <summary>Points along a curve (ends and 15 between), for the box around it.</summary>
        internal static IEnumerable<XYZ> Sample(Curve c) => Enumerable.Range(0, 17).Select(i => c.Evaluate(i / 16.0, true));
        internal static double Elevation(Document doc, ElementId levelId) => (doc?.GetElement(levelId) as Level)?.Elevation ?? 0;
        /// <summary>The world axis-aligned box around points, from z0 to z1.</summary>
        internal static (Transform, XYZ, XYZ)? Around(IEnumerable<XYZ> pts, double z0, double z1) => pts.Any()
            ? (Transform.Identity, new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z0), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z1)) : null;
    }

    public partial class Location
    {
        internal Element Owner;
        internal Location CloneFor(Element owner) { var l = (Location)MemberwiseClone(); l.Owner = owner; return l; }
        public virtual bool Move(XYZ translation) { ElementTransformUtils.MoveElement(Owner.Document, Owner.Id, translation); return true; }
        public virtual bool Rotate(Line axis, double angle) { ElementTransformUtils.RotateElement(Owner.Document, Owner.Id, axis, angle); return true; }
    }

    public partial class LocationCurve : Location
    {
        internal Curve curve;
        public Curve Curve
        {
            get => curve;
            set { Owner?.Document?.Touch(Owner, $"curve={ElemUtil.Pt(value.GetEndPoint(0))}-{ElemUtil.Pt(value.GetEndPoint(1))}"); curve = value; }
        }
    }

    public partial class LocationPoint : Location
    {
        internal XYZ point;
        internal double rotation;
        public XYZ Point
        {
            get => point;
            set { Owner?.Document?.Touch(Owner, "point=" + ElemUtil.Pt(value)); point = value; }
        }
        public double Rotation => rotation;
    }

    public partial class Element
    {
        /// <summary>Ids of the elements whose geometry is joined to this one (JoinGeometryUtils).</summary>
        internal List<ElementId> joins = new();

        /// <summary>Moves or turns the element's own placement by t (no journal: callers record the change).</summary>
        internal virtual void TransformBy(Transform t)
        {
            if (Location is LocationCurve lc) lc.curve = lc.curve.CreateTransformed(t);
            else if (Location is LocationPoint lp) (lp.point, lp.rotation) = (t.OfPoint(lp.point), lp.rotation + Math.Atan2(t.BasisX.Y, t.BasisX.X));
        }

        /// <summary>A copy not yet in the document (no id), with its own location and texts.</summary>
        internal virtual Element CloneForCopy()
        {
            var c = (Element)MemberwiseClone();
            c.Id = ElementId.InvalidElementId;
            c.UniqueId = null;
            c.texts = new(texts);
            c.joins = new();
            c.Location = Location?.CloneFor(c);
            return c;
        }
    }

    public partial class HostObject : Element
    {
        internal override bool DependsOn(ElementId id) => id == GroupId;
    }

    public partial class HostObjAttributes : ElementType { }

    public partial class WallType : HostObjAttributes
    {
        internal WallKind kind = WallKind.Basic;
        internal WallFunction function = WallFunction.Exterior;
        internal double width;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;
        public WallKind Kind => kind;
        public WallFunction Function => function;
        public double Width => width;
        public override string FamilyName => kind switch { WallKind.Curtain => "Curtain Wall", WallKind.Stacked => "Stacked Wall", _ => "Basic Wall" };
        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Width", BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, () => width, null));
        }
    }

    /// <summary>A straight wall along its location line (its centre line), on its base level.</summary>
    public partial class Wall : HostObject
    {
        internal double height = 10, baseOffset;
        internal bool flipped;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;

        public WallType WallType { get => Document?.GetElement(typeId) as WallType; set => ChangeTypeId(value.Id); }
        /// <summary>The wall type's name, as the host gives it.</summary>
        public override string Name => WallType?.Name ?? "";
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => flipped;

        internal Line Line => (Location as LocationCurve)?.Curve as Line;

        /// <summary>The exterior side's normal: left of the location line's direction, reversed when flipped.</summary>
        public XYZ Orientation => new XYZ(-Line.Direction.Y, Line.Direction.X, 0).Normalize() * (flipped ? -1 : 1);

        /// <summary>Faces: 0 start, 1 end, 2 right side, 3 left side, 4 bottom, 5 top.</summary>
        internal override (Transform Frame, XYZ Min, XYZ Max)? Box
        {
            get
            {
                var c = Line;
                if (c == null) return null;
                var d = new XYZ(c.Direction.X, c.Direction.Y, 0).Normalize();
                double w = Width / 2;
                return (ElemUtil.Frame(c.GetEndPoint(0) + new XYZ(0, 0, baseOffset), d), new XYZ(0, -w, 0), new XYZ(c.Length, w, height));
            }
        }

        /// <summary>Face index of the exterior (or interior) side.</summary>
        internal int SideFace(bool exterior) => exterior != flipped ? 3 : 2;

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Unconnected Height", BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, () => height, v => height = (double)v));
            list.Add(new Parameter(this, "Base Offset", BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, () => baseOffset, v => baseOffset = (double)v));
            list.Add(new Parameter(this, "Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, () => Line?.Length ?? 0, null));
        }

        internal override string Describe() =>
            Line is { } c ? $"start={ElemUtil.Pt(c.GetEndPoint(0))} end={ElemUtil.Pt(c.GetEndPoint(1))} height={ElemUtil.N(height)}" : null;
    }

    public partial class FloorType : HostObjAttributes
    {
        internal double thickness = 1;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;
        public bool IsFoundationSlab => false;
        public override string FamilyName => "Floor";
    }

    public partial class CeilingAndFloor : HostObject { }

    /// <summary>A floor: its outline loops, the top at its level's elevation plus its offset, the type's thickness below.</summary>
    public partial class Floor : CeilingAndFloor
    {
        internal List<CurveLoop> loops = new();
        internal double offset;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;

        public FloorType FloorType { get => Document?.GetElement(typeId) as FloorType; set => ChangeTypeId(value.Id); }
        internal double Thickness => (Document?.GetElement(typeId) as FloorType)?.thickness ?? 0;

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (document.GetElement(floorTypeId) is not Autodesk.Revit.DB.FloorType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not a set of closed curve loops.");
            return document.AddElement(new Floor { typeId = floorTypeId, LevelId = levelId, loops = profile.Select(l => CurveLoop.Create(l.ToList())).ToList() });
        }

        internal double Top => ElemUtil.Elevation(Document, LevelId) + offset;

        internal override (Transform Frame, XYZ Min, XYZ Max)? Box =>
            ElemUtil.Around(loops.SelectMany(l => l).SelectMany(ElemUtil.Sample), Top - Thickness, Top);

        internal override void TransformBy(Transform t) => loops = loops.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(t)).ToList())).ToList();

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Height Offset From Level", BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, () => offset, v => offset = (double)v));
            list.Add(new Parameter(this, "Thickness", BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, () => Thickness, null));
        }

        internal override string Describe() =>
            $"level={Document?.GetElement(LevelId)?.Name} offset={ElemUtil.N(offset)} outline={string.Join("; ", loops.Select(l => ElemUtil.Pts(l.Select(c => c.GetEndPoint(0)))))}";
    }

    public partial class HostObjectUtils
    {
        /// <summary>The wall's exterior face (the one whose normal is Orientation) or its interior face.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            if (hostObject is not Wall w) throw new Autodesk.Revit.Exceptions.ArgumentException("The host object is not a wall.");
            return new List<Reference> { new Reference(w, w.SideFace(shellLayerType == ShellLayerType.Exterior)) };
        }
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, 5);
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, 4);
        static IList<Reference> Faces(HostObject h, int i) => h.Box == null ? new List<Reference>() : new List<Reference> { new Reference(h, i) };
    }

    public partial class JoinGeometryUtils
    {
        /// <summary>Joins two elements whose boxes meet; otherwise, or when already joined, ArgumentException.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            var a = firstElement.get_BoundingBox(null);
            var b = secondElement.get_BoundingBox(null);
            if (firstElement.Id == secondElement.Id || a == null || b == null || !new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 1e-9))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined.");
            document.Touch(firstElement, "joined to " + secondElement.Id);
            firstElement.joins.Add(secondElement.Id);
            secondElement.joins.Add(firstElement.Id);
        }

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            firstElement.joins.Contains(secondElement.Id) && document.GetElement(secondElement.Id) != null;

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            element.joins.Where(id => document.GetElement(id) != null).ToList();
    }

    public partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document.GetElement(elementToMove), Transform.CreateTranslation(translation), "moved by " + ElemUtil.Pt(translation));
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document.GetElement(elementToRotate), Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin),
                $"rotated by {ElemUtil.N(angle * 180 / Math.PI)} deg about {ElemUtil.Pt(axis.Origin)}");

        /// <summary>Records the change on e, then moves e with its group members and hosted instances.</summary>
        internal static void Apply(Element e, Transform t, string what)
        {
            (e ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.")).Document.Touch(e, what);
            foreach (var x in Carried(e)) x.TransformBy(t);
        }

        /// <summary>The element with what moves along with it: group members (nested) and instances hosted by any of them.</summary>
        internal static List<Element> Carried(Element e)
        {
            var list = new List<Element> { e };
            for (int i = 0; i < list.Count; i++)
            {
                var x = list[i];
                var more = (x is Group g ? g.members.Select(e.Document.GetElement) : Enumerable.Empty<Element>())
                    .Concat(e.Document.All.OfType<FamilyInstance>().Where(f => f.hostId == x.Id));
                foreach (var m in more)
                    if (m != null && !list.Contains(m)) list.Add(m);
            }
            return list;
        }

        /// <summary>Copies the elements (with their group members and hosted instances) moved by t; old id => new element.</summary>
        internal static Dictionary<ElementId, Element> Copy(Document doc, ICollection<ElementId> ids, Transform t)
        {
            doc.CheckModifiable();
            var map = new Dictionary<ElementId, Element>();
            foreach (var e in ids.SelectMany(id => Carried(doc.GetElement(id))).Distinct())
            {
                var c = e.CloneForCopy();
                c.TransformBy(t);
                c.Id = new ElementId(doc.nextId++);
                map[e.Id] = c;
            }
            ElementId New(ElementId old) => map.TryGetValue(old, out var n) ? n.Id : ElementId.InvalidElementId;
            foreach (var c in map.Values)
            {
                c.GroupId = New(c.GroupId);
                if (c is FamilyInstance f && map.ContainsKey(f.hostId)) f.hostId = New(f.hostId);
                if (c is Group g) g.members = g.members.Select(New).Where(id => id != ElementId.InvalidElementId).ToList();
            }
            foreach (var c in map.Values) doc.AddElement(c);
            return map;
        }
    }
}

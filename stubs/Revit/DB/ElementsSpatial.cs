// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Collections;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public partial class BoundarySegment
    {
        internal Curve curve;
        public Curve GetCurve() => curve.Clone();
        public ElementId ElementId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// LinkElementId always gives InvalidElementId in this stub, unlike Revit, which gives the
        /// id of the bounding element inside a linked model when the boundary comes from a link.
        /// </summary>
        public ElementId LinkElementId => ElementId.InvalidElementId;
    }

    /// <summary>A room or area: boundary loops (the first is the outer one) on its level, up to its height.</summary>
    public partial class SpatialElement : Element
    {
        internal List<List<XYZ>> loops = new();
        internal string number = "";
        internal double limit = 8;

        internal double Elevation => ElemUtil.Elevation(Document, LevelId);
        internal override bool DependsOn(ElementId id) => id == GroupId;
        public Level Level => Document?.GetElement(LevelId) as Level;
        public string Number { get => number; set { Document?.Touch(this, "number=" + value); number = value; } }

        /// <summary>Outer loop's area less the inner loops' (shoelace).</summary>
        public double Area => loops.Count == 0 ? 0 : Math.Abs(Signed(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(Signed(l)));

        static double Signed(List<XYZ> l) => l.Select((p, i) => p.X * l[(i + 1) % l.Count].Y - l[(i + 1) % l.Count].X * p.Y).Sum() / 2;

        /// <summary>The loops as segments at the level's elevation, each with the wall or room separation line along it.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            // The options argument is ignored here: segments always run along the stored loop
            // points, whatever SpatialElementBoundaryLocation asks for, while Revit places the
            // boundary at the wall finish, center, core boundary or core center that the option
            // names.
            double z = Elevation;
            return loops.Select(l => (IList<BoundarySegment>)l.Select((p, i) =>
            {
                XYZ a = new XYZ(p.X, p.Y, z), b = new XYZ(l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y, z);
                return new BoundarySegment { curve = Line.CreateBound(a, b), ElementId = Bounding(a, b) };
            }).ToList()).ToList();
        }

        /// <summary>The wall (within half its width) or room separation line running along the segment a-b.</summary>
        ElementId Bounding(XYZ a, XYZ b)
        {
            var m = (a + b) / 2;
            var d = (b - a).Normalize();
            foreach (var e in Document.All)
            {
                var c = e is Wall w ? w.Line : e is CurveElement ce && ce.cat == BuiltInCategory.OST_RoomSeparationLines ? ce.curve as Line : null;
                var bb = c == null ? null : e.get_BoundingBox(null);
                if (bb == null || bb.Min.Z > m.Z + 1e-6 || bb.Max.Z < m.Z - 1e-6) continue;
                var ld = new XYZ(c.Direction.X, c.Direction.Y, 0).Normalize();
                if (Math.Abs(ld.X * d.Y - ld.Y * d.X) > 1e-6) continue;
                var off = m - c.GetEndPoint(0);
                off = new XYZ(off.X, off.Y, 0);
                double along = off.DotProduct(ld), across = Math.Abs(off.X * ld.Y - off.Y * ld.X);
                if (along >= -1e-6 && along <= c.Length + 1e-6 && across <= (e is Wall ww ? ww.Width / 2 : 0) + 1e-6) return e.Id;
            }
            return ElementId.InvalidElementId;
        }

        internal override (Transform Frame, XYZ Min, XYZ Max)? Box =>
            loops.Count == 0 ? null : ElemUtil.Around(loops[0], Elevation, Elevation + limit);

        internal override void TransformBy(Transform t)
        {
            base.TransformBy(t);
            loops = loops.Select(l => l.Select(t.OfPoint).ToList()).ToList();
        }

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Name", BuiltInParameter.ROOM_NAME, StorageType.String, () => name ?? "", v => name = (string)v));
            list.Add(new Parameter(this, "Number", BuiltInParameter.ROOM_NUMBER, StorageType.String, () => number, v => number = (string)v));
            list.Add(new Parameter(this, "Area", BuiltInParameter.ROOM_AREA, StorageType.Double, () => Area, null));
            list.Add(new Parameter(this, "Level", BuiltInParameter.ROOM_LEVEL_ID, StorageType.ElementId, () => LevelId, null));
        }

        internal override string Describe() => $"number={number} area={ElemUtil.N(Area)} outline={(loops.Count > 0 ? ElemUtil.Pts(loops[0]) : "")}";
    }

    /// <summary>A model group: its members, its location point, and the box around its members.</summary>
    public partial class Group : Element
    {
        internal List<ElementId> members = new();
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_IOSModelGroups;
        internal override bool DependsOn(ElementId id) => id == GroupId;

        public GroupType GroupType { get => Document?.GetElement(typeId) as GroupType; set => ChangeTypeId(value.Id); }
        public IList<ElementId> GetMemberIds() => members.Where(id => Document?.GetElement(id) != null).ToList();

        /// <summary>Deletes the group and leaves its members in the model.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            var ids = GetMemberIds();
            Document.CheckModifiable();
            foreach (var id in ids) Document.GetElement(id).GroupId = ElementId.InvalidElementId;
            members.Clear();
            Document.Delete(Id);
            return ids;
        }

        internal override (Transform Frame, XYZ Min, XYZ Max)? Box
        {
            get
            {
                var bbs = GetMemberIds().Select(id => Document.GetElement(id).get_BoundingBox(null)).Where(b => b != null).ToList();
                return ElemUtil.Around(bbs.SelectMany(b => new[] { b.Min, b.Max }), bbs.Select(b => b.Min.Z).DefaultIfEmpty().Min(), bbs.Select(b => b.Max.Z).DefaultIfEmpty().Max());
            }
        }

        /// <summary>A new group of type at point holding the members (needs a transaction).</summary>
        internal static Group Create(Document doc, GroupType type, XYZ point, IEnumerable<ElementId> memberIds, ElementId levelId = null, Func<Group, Group> add = null)
        {
            var g = new Group { typeId = type.Id, members = memberIds.ToList() };
            g.Location = new LocationPoint { Owner = g, point = point };
            g.LevelId = levelId != null && levelId != ElementId.InvalidElementId ? levelId
                : g.members.Select(id => doc.GetElement(id).LevelId).FirstOrDefault(l => l != ElementId.InvalidElementId) ?? ElementId.InvalidElementId;
            (add ?? doc.AddElement)(g);
            foreach (var id in g.members) doc.GetElement(id).GroupId = g.Id;
            return g;
        }

        internal override string Describe() =>
            $"point={ElemUtil.Pt((Location as LocationPoint)?.Point ?? XYZ.Zero)} members=[{string.Join(", ", members)}]";
    }

    public partial class GroupType : ElementType
    {
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_IOSModelGroups;
        public override string FamilyName => "Model Group";
        public GroupSet Groups => new GroupSet { items = Document.All.OfType<Group>().Where(g => g.typeId == Id).ToList() };

        /// <summary>Places a copy of the first group of this type with its location point at point (needs a transaction).</summary>
        internal Group Place(XYZ point)
        {
            var src = Groups.items.FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group type has no group to copy.");
            var at = ((LocationPoint)src.Location).Point;
            return (Group)ElementTransformUtils.Copy(Document, new List<ElementId> { src.Id }, Transform.CreateTranslation(point - at))[src.Id];
        }
    }

    public partial class GroupSet : IEnumerable
    {
        internal List<Group> items = new();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>An imported or linked CAD file; its category is named after the file.</summary>
    public partial class ImportInstance : Instance
    {
        internal bool linked;
        public bool IsLinked => linked;
        internal override string Describe() => $"file={Document?.GetElement(typeId)?.Name} view={Document?.GetElement(OwnerViewId)?.Name}";
    }

    public partial class CADLinkType : ElementType
    {
        public override string FamilyName => "Import Symbol";
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Rooms;
        /// <summary>The room's name followed by its number, as the host gives it.</summary>
        public override string Name
        {
            get => $"{name} {number}".Trim();
            set { Document?.Touch(this, "name=" + value); name = value; }
        }

        /// <summary>Inside the outer loop and outside the others (in plan), between the level and the room's height.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (point == null || loops.Count == 0 || point.Z < Elevation - 1e-6 || point.Z > Elevation + limit + 1e-6) return false;
            return Inside(loops[0], point) && !loops.Skip(1).Any(l => Inside(l, point));
        }

        static bool Inside(List<XYZ> l, XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y) && p.X < l[j].X + (l[i].X - l[j].X) * (p.Y - l[j].Y) / (l[i].Y - l[j].Y))
                    inside = !inside;
            return inside;
        }
    }

    public partial class RailingType : ElementType
    {
        internal double height = 3;
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_StairsRailing;
        public double TopRailHeight => height;
        public override string FamilyName => "Railing";
    }

    /// <summary>A railing along its path at its level, as high as its type's top rail.</summary>
    public partial class Railing : Element
    {
        internal List<XYZ> path = new();
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_StairsRailing;
        internal override bool DependsOn(ElementId id) => id == GroupId;

        public IList<Curve> GetPath() =>
            path.Zip(path.Skip(1), (a, b) => (Curve)Line.CreateBound(a, b)).ToList();

        internal override (Transform Frame, XYZ Min, XYZ Max)? Box
        {
            get
            {
                double z = path.Count > 0 ? path.Min(p => p.Z) : 0;
                return ElemUtil.Around(path, z, z + ((Document?.GetElement(typeId) as RailingType)?.height ?? 3));
            }
        }

        internal override void TransformBy(Transform t) => path = path.Select(t.OfPoint).ToList();
        internal override string Describe() => "path=" + string.Join(" ", path.Select(ElemUtil.Pt));
    }
}

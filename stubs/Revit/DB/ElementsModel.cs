// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.DB.Architecture;
using static RevitStandIn.Model;

namespace Autodesk.Revit.DB
{
    /// <summary>Readers of the model file's element sections (and of the element types in "types").</summary>
    internal static class ElementReaders
    {
#pragma warning disable CA2255 // the stand-in registers its model readers when loaded
        [ModuleInitializer]
        internal static void Register()
        {
            var r = RevitStandIn.Model.Readers;
            r["WallType"] = (d, j) => Add(d, j, new WallType
            {
                kind = Enum.Parse<WallKind>(Str(j, "wallKind", "Basic")),
                function = Enum.Parse<WallFunction>(Str(j, "function", "Exterior")),
                width = D(j, "width"),
            });
            r["FloorType"] = (d, j) => Add(d, j, new FloorType { thickness = D(j, "thickness", 1) });
            r["FamilySymbol"] = ReadSymbol;
            r["GroupType"] = (d, j) => Add(d, j, new GroupType());
            r["RailingType"] = (d, j) => Add(d, j, new RailingType { height = D(j, "height", 3) });
            r["CADLinkType"] = (d, j) => Add(d, j, new CADLinkType { Category = Category.Custom(d, null, Str(j, "name"), CategoryType.Model) });
            r["walls"] = ReadWall;
            r["instances"] = ReadInstance;
            r["mullions"] = ReadMullion;
            r["floors"] = ReadFloor;
            r["rooms"] = ReadRoom;
            r["railings"] = ReadRailing;
            r["imports"] = (d, j) => Add(d, j, new ImportInstance
            {
                typeId = Id(j, "type"), OwnerViewId = Id(j, "view"), linked = B(j, "linked"),
                Category = Get<CADLinkType>(d, j, "type")?.Category,
            });
            r["groups"] = ReadGroup;
        }

        /// <summary>The point at prop: [x,y] stands at elevation z, [x,y,z] is taken as it is.</summary>
        static XYZ At(JsonElement a, double z) => a.GetArrayLength() > 2 ? P(a) : new XYZ(a[0].GetDouble(), a[1].GetDouble(), z);

        static void ReadSymbol(Document d, JsonElement j)
        {
            var cat = Enum.Parse<BuiltInCategory>(Str(j, "category", "OST_GenericModel"));
            string fam = Str(j, "family", Str(j, "name"));
            // Families are made on the fly here, one per new family name and category pair; in
            // Revit a family comes into a document only by loading or creating a family file.
            var family = d.All.OfType<Family>().FirstOrDefault(f => f.name == fam && f.cat == cat)
                         ?? d.AddElement(new Family { name = fam, cat = cat });
            Add(d, j, new FamilySymbol
            {
                cat = cat, familyId = family.Id, width = D(j, "width", 1), height = D(j, "height", 1), depth = D(j, "depth"),
                namedRefs = B(j, "namedRefs"), active = !j.TryGetProperty("active", out var a) || a.GetBoolean(),
            });
        }

        static void ReadWall(Document d, JsonElement j)
        {
            var level = Id(j, "level");
            double z = ElemUtil.Elevation(d, level);
            var w = new Wall
            {
                typeId = Id(j, "type"), LevelId = level, height = D(j, "height", 10), baseOffset = D(j, "baseOffset"), flipped = B(j, "flipped"),
            };
            w.Location = new LocationCurve { Owner = w, curve = Line.CreateBound(At(j.GetProperty("start"), z), At(j.GetProperty("end"), z)) };
            Add(d, j, w);
        }

        /// <summary>Level, host and location point shared by instances and mullions.</summary>
        static T Place<T>(Document d, JsonElement j, T e) where T : FamilyInstance
        {
            e.hostId = Id(j, "host");
            var level = Id(j, "level");
            e.LevelId = level != ElementId.InvalidElementId ? level : d.GetElement(e.hostId)?.LevelId ?? level;
            e.Location = new LocationPoint
            {
                Owner = e, point = At(j.GetProperty("point"), ElemUtil.Elevation(d, e.LevelId)), rotation = D(j, "rotation") * Math.PI / 180,
            };
            e.sill = D(j, "sill");
            return Add(d, j, e);
        }

        static void ReadInstance(Document d, JsonElement j) =>
            Place(d, j, new FamilyInstance { typeId = Id(j, "type"), height = j.TryGetProperty("height", out var h) ? h.GetDouble() : null });

        static void ReadMullion(Document d, JsonElement j)
        {
            var size = Items(j, "size").Select(v => v.GetDouble()).ToList();
            Place(d, j, new Mullion { mw = size.Count > 0 ? size[0] : 0.2, md = size.Count > 1 ? size[1] : 0.4, mh = D(j, "height", 10) });
        }

        static void ReadFloor(Document d, JsonElement j)
        {
            var level = Id(j, "level");
            double z = ElemUtil.Elevation(d, level);
            var loops = j.TryGetProperty("outline", out var o) ? new List<JsonElement> { o } : Items(j, "loops").ToList();
            Add(d, j, new Floor
            {
                typeId = Id(j, "type"), LevelId = level, offset = D(j, "offset"),
                loops = loops.Select(l => Loop(l.EnumerateArray().Select(a => At(a, z)).ToList())).ToList(),
            });
        }

        static CurveLoop Loop(List<XYZ> pts) =>
            CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList());

        static void ReadRoom(Document d, JsonElement j)
        {
            var level = Id(j, "level");
            double z = ElemUtil.Elevation(d, level);
            var room = new Room
            {
                LevelId = level, number = Str(j, "number", ""), limit = D(j, "height", 8),
                loops = Items(j, "boundary").Select(l => l.EnumerateArray().Select(a => At(a, z)).ToList()).ToList(),
            };
            var b = room.Box;
            room.Location = new LocationPoint { Owner = room, point = j.TryGetProperty("point", out var pt) ? At(pt, z) : b is var (_, lo, hi) ? new XYZ((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, z) : null };
            Add(d, j, room);
        }

        static void ReadRailing(Document d, JsonElement j)
        {
            var level = Id(j, "level");
            double z = ElemUtil.Elevation(d, level);
            Add(d, j, new Railing { typeId = Id(j, "type"), LevelId = level, path = Items(j, "path").Select(a => At(a, z)).ToList() });
        }

        static void ReadGroup(Document d, JsonElement j)
        {
            var members = Items(j, "members").Select(m => d.GetElement(new ElementId(m.GetInt64()))?.Id ?? throw new NotSupportedException("No group member " + m));
            Group.Create(d, Get<GroupType>(d, j, "type"), P(j, "point", XYZ.Zero), members, Id(j, "level"), g => Add(d, j, g));
        }
    }
}

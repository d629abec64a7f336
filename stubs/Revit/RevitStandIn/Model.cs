// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitStandIn
{
    /// <summary>Loads a model file (JSON, lengths in feet) into a Document, and reads its change journal.</summary>
    public static class Model
    {
        /// <summary>
        /// Readers of model sections, called once per entry: key = section name ("walls", "lines", ...); for the
        /// "types" section key = the entry's "kind" ("WallType", "DimensionType", ...).
        /// </summary>
        public static Dictionary<string, Action<Document, JsonElement>> Readers { get; } = new()
        {
            ["scopeBoxes"] = ReadScopeBox,
            ["propertyLines"] = ReadPropertyLine,
        };

        static readonly string[] Sections =
        {
            "types", "walls", "instances", "mullions", "floors", "rooms", "railings", "scopeBoxes", "propertyLines",
            "imports", "groups", "lines", "dimensions",
        };
        static readonly string[] CoreKeys = { "unit", "path", "project", "levels", "categories", "views", "defaults", "activeView", "selection" };

        public static Document Load(string path) => Parse(System.IO.File.ReadAllText(path), path);

        public static Document Parse(string json, string path = null)
        {
            using var file = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = file.RootElement;
            foreach (var p in root.EnumerateObject())
                if (!CoreKeys.Contains(p.Name) && !Sections.Contains(p.Name))
                    throw new NotSupportedException("Unknown model section: " + p.Name);

            var doc = new Document { Loading = true, nextId = MaxId(root) + 1 };
            doc.lengthUnit = Str(root, "unit", "mm") switch
            {
                "mm" => UnitTypeId.Millimeters, "cm" => UnitTypeId.Centimeters, "m" => UnitTypeId.Meters,
                "ft" => UnitTypeId.Feet, "in" => UnitTypeId.Inches,
                var u => throw new NotSupportedException("Unknown unit: " + u)
            };
            doc.PathName = Str(root, "path", path ?? "");

            var info = doc.AddElement(new ProjectInfo());
            if (root.TryGetProperty("project", out var pj))
                foreach (var p in pj.EnumerateObject())
                    info.texts[char.ToUpperInvariant(p.Name[0]) + p.Name[1..]] = p.Value.GetString();
            doc.ProjectInformation = info;

            foreach (var j in Items(root, "levels")) Add(doc, j, new Level { elevation = D(j, "elevation") });
            foreach (var j in Items(root, "categories"))
            {
                var parent = j.TryGetProperty("parent", out var pc) ? Category.For(doc, Enum.Parse<BuiltInCategory>(pc.GetString())) : null;
                Category.Custom(doc, parent, Str(j, "name"), parent?.CategoryType ?? CategoryType.Model);
            }
            foreach (var j in Items(root, "views")) ReadView(doc, j);

            foreach (var section in Sections)
                foreach (var j in Items(root, section))
                {
                    string key = section == "types" ? Str(j, "kind") : section;
                    if (!Readers.TryGetValue(key, out var read)) throw new NotSupportedException("No reader for model entry: " + key);
                    read(doc, j);
                }

            if (root.TryGetProperty("defaults", out var defs))
                foreach (var p in defs.EnumerateObject())
                    doc.defaults[Enum.Parse<ElementTypeGroup>(p.Name)] = new ElementId(p.Value.GetInt64());

            foreach (var v in doc.All.OfType<View>().Where(v => v.crop == null && v is ViewPlan or ViewSection))
                v.crop = DefaultCrop(doc, v);

            doc.ActiveView = root.TryGetProperty("activeView", out var av)
                ? doc.GetElement(new ElementId(av.GetInt64())) as View ?? throw new NotSupportedException("activeView is not a view")
                : doc.All.OfType<View>().FirstOrDefault();
            doc.SelectionIds.AddRange(Items(root, "selection").Select(j => new ElementId(j.GetInt64())));
            doc.Loading = false;
            return doc;
        }

        /// <summary>The change journal: one readable line per change since loading.</summary>
        public static IReadOnlyList<string> Journal(Document doc) => doc.journal.ToList();

        // ---- helpers for section readers ----

        /// <summary>Sets the element's id (and name, uniqueId, comments, mark) from the entry, then adds it to the document.</summary>
        internal static T Add<T>(Document doc, JsonElement j, T e) where T : Element
        {
            // Ids and unique ids are taken from the model file here, while Revit assigns both
            // itself and gives no way to set them; elements without an id in the file get ids
            // counted up from one above the largest id anywhere in the file.
            if (j.TryGetProperty("id", out var id)) e.Id = new ElementId(id.GetInt64());
            if (j.TryGetProperty("name", out var n)) e.name = n.GetString();
            if (j.TryGetProperty("uniqueId", out var u)) e.UniqueId = u.GetString();
            foreach (var k in new[] { "Comments", "Mark" })
                if (j.TryGetProperty(k.ToLowerInvariant(), out var t)) e.texts[k] = t.GetString();
            return doc.AddElement(e);
        }

        internal static IEnumerable<JsonElement> Items(JsonElement j, string prop) =>
            j.TryGetProperty(prop, out var a) ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();
        internal static ElementId Id(JsonElement j, string prop) =>
            j.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? new ElementId(v.GetInt64()) : ElementId.InvalidElementId;
        internal static T Get<T>(Document doc, JsonElement j, string prop) where T : Element => doc.GetElement(Id(j, prop)) as T;
        internal static double D(JsonElement j, string prop, double def = 0) => j.TryGetProperty(prop, out var v) ? v.GetDouble() : def;
        internal static bool B(JsonElement j, string prop) => j.TryGetProperty(prop, out var v) && v.GetBoolean();
        internal static string Str(JsonElement j, string prop, string def = null) => j.TryGetProperty(prop, out var v) ? v.GetString() : def;
        /// <summary>A point from [x,y] or [x,y,z].</summary>
        internal static XYZ P(JsonElement a) =>
            new XYZ(a[0].GetDouble(), a[1].GetDouble(), a.GetArrayLength() > 2 ? a[2].GetDouble() : 0);
        internal static XYZ P(JsonElement j, string prop, XYZ def = null) => j.TryGetProperty(prop, out var v) ? P(v) : def;
        internal static List<XYZ> Points(JsonElement j, string prop) => Items(j, prop).Select(P).ToList();

        static long MaxId(JsonElement j) => j.ValueKind switch
        {
            JsonValueKind.Object => j.EnumerateObject().Select(p =>
                p.Name == "id" && p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt64() : MaxId(p.Value)).DefaultIfEmpty(0).Max(),
            JsonValueKind.Array => j.EnumerateArray().Select(MaxId).DefaultIfEmpty(0).Max(),
            _ => 0
        };

        static void ReadView(Document doc, JsonElement j)
        {
            var kind = Enum.Parse<ViewType>(Str(j, "kind"));
            View v = kind switch
            {
                ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.AreaPlan => new ViewPlan { genLevelId = Id(j, "level") },
                ViewType.Elevation or ViewType.Section => new ViewSection(),
                ViewType.ThreeD => new View3D { sectionBoxActive = B(j, "sectionBox"),
                    dir = new XYZ(1, -1, 1).Normalize(), up = new XYZ(-1, 1, 2).Normalize(), right = new XYZ(1, 1, 0).Normalize() },
                ViewType.DrawingSheet => new ViewSheet { sheetNumber = Str(j, "number", ""), scale = 1 },
                _ => throw new NotSupportedException("View kind " + kind)
            };
            v.viewType = kind;
            v.scale = (int)D(j, "scale", v.scale);
            v.isTemplate = B(j, "template");
            v.designOption = Id(j, "designOption");
            if (j.TryGetProperty("cropActive", out var ca)) v.cropActive = ca.GetBoolean();
            var frame = Transform.Identity;
            if (v is ViewSection)
            {
                v.right = P(j, "right", XYZ.BasisX).Normalize();
                v.up = P(j, "up", XYZ.BasisZ).Normalize();
                v.dir = v.right.CrossProduct(v.up);
                v.origin = P(j, "origin", XYZ.Zero);
                frame = new Transform(v.origin, v.right, v.up, v.dir);
            }
            else if (v is ViewPlan) v.origin = new XYZ(0, 0, (doc.GetElement(v.genLevelId) as Level)?.Elevation ?? 0);
            if (j.TryGetProperty("min", out var min))
                v.crop = new BoundingBoxXYZ { Transform = frame, Min = P(min), Max = P(j, "max") };
            Add(doc, j, v);
            foreach (var h in Items(j, "hidden")) v.hiddenIds.Add(new ElementId(h.GetInt64()));
            foreach (var c in Items(j, "hiddenCategories")) v.hiddenCats.Add((long)Enum.Parse<BuiltInCategory>(c.GetString()));
        }

        /// <summary>A crop box around the model's elements, in the view's frame.</summary>
        static BoundingBoxXYZ DefaultCrop(Document doc, View v)
        {
            var frame = v is ViewSection ? new Transform(v.origin, v.right, v.up, v.dir) : Transform.Identity;
            var inv = frame.Inverse;
            var pts = doc.All.Where(e => !e.ViewSpecific && e.Category?.CategoryType == CategoryType.Model)
                .SelectMany(View.Corners).Select(inv.OfPoint).ToList();
            if (pts.Count == 0) return new BoundingBoxXYZ { Transform = frame };
            return new BoundingBoxXYZ
            {
                Transform = frame,
                Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)),
            };
        }

        static void ReadScopeBox(Document doc, JsonElement j)
        {
            XYZ a = P(j, "min"), b = P(j, "max");
            var c = new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
            double r = D(j, "rotation") * Math.PI / 180;
            var frame = Transform.CreateRotationAtPoint(XYZ.BasisZ, r, c);
            frame.Origin = c;
            Add(doc, j, new PlainElement
            {
                Cat = BuiltInCategory.OST_VolumeOfInterest,
                LocalBox = (frame, a - c, b - c),
            });
        }

        static void ReadPropertyLine(Document doc, JsonElement j)
        {
            var pts = Points(j, "points");
            if (B(j, "closed")) pts.Add(pts[0]);
            var e = new PlainElement { Cat = BuiltInCategory.OST_SiteProperty };
            for (int i = 0; i + 1 < pts.Count; i++) e.Curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
            e.LocalBox = (Transform.Identity, new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            e.name ??= "Property Line";
            Add(doc, j, e);
        }
    }
}

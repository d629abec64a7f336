// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Runtime.CompilerServices;
using System.Text.Json;
using RevitStandIn;

namespace Autodesk.Revit.DB
{
    /// <summary>Model-file readers of the annotation: dimension and spot types, "lines" and "dimensions".</summary>
    internal static class AnnotationModel
    {
#pragma warning disable CA2255 // the stand-in registers its model readers when loaded
        [ModuleInitializer]
        internal static void Register()
        {
            Model.Readers["DimensionType"] = (d, j) => Model.Add(d, j, new DimensionType());
            Model.Readers["SpotDimensionType"] = (d, j) => Model.Add(d, j, new SpotDimensionType());
            Model.Readers["lines"] = ReadLine;
            Model.Readers["dimensions"] = ReadDimension;
        }

        // {"id":96,"kind":"RoomSeparation|AreaBoundary|Detail|Model","view":200,"start":[..],"end":[..]}
        static void ReadLine(Document doc, JsonElement j)
        {
            var curve = Line.CreateBound(Model.P(j, "start"), Model.P(j, "end"));
            string kind = Model.Str(j, "kind", "Model");
            var view = Model.Get<View>(doc, j, "view");
            var cat = kind switch
            {
                "RoomSeparation" => BuiltInCategory.OST_RoomSeparationLines, "AreaBoundary" => BuiltInCategory.OST_AreaSchemeLines,
                "Detail" or "Model" => BuiltInCategory.OST_Lines, _ => throw new NotSupportedException("Line kind " + kind),
            };
            bool detail = kind == "Detail";
            if (kind != "Model" && view == null) throw new NotSupportedException($"Line {Model.Id(j, "id")} needs its view.");
            var sp = detail ? view.SketchPlane : SketchPlane.Create(doc, PlaneThrough(curve));
            var e = CurveElement.Make(curve, detail, cat, kind == "Model" ? null : view.Id, sp);
            if (!detail) e.LevelId = CurveElement.LevelAt(doc, sp.GetPlane());
            Model.Add(doc, j, e);
        }

        /// <summary>A plane holding the line: horizontal unless the line climbs, then vertical.</summary>
        static Plane PlaneThrough(Line l)
        {
            XYZ d = l.Direction, p = l.GetEndPoint(0);
            if (Math.Abs(d.Z) < 1e-9) return Plane.CreateByNormalAndOrigin(XYZ.BasisZ, p);
            var n = d.CrossProduct(XYZ.BasisZ);
            return Plane.CreateByNormalAndOrigin(n.IsZeroLength() ? XYZ.BasisX : n.Normalize(), p);
        }

        // {"id":97,"view":200,"type":102,"line":[[x,y,z],[x,y,z]],"refs":[[1,"exterior"],[2,"interior"],[96],[20,"left"],[1,3]]}
        static void ReadDimension(Document doc, JsonElement j)
        {
            var view = Model.Get<View>(doc, j, "view") ?? throw new NotSupportedException($"Dimension {Model.Id(j, "id")} needs its view.");
            var ends = Model.Points(j, "line");
            var refs = Model.Items(j, "refs").Select(r => Ref(doc, r)).ToList();
            var typeId = Model.Id(j, "type");
            if (typeId == ElementId.InvalidElementId) typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
            Model.Add(doc, j, Dimension.Build(doc, view, Line.CreateBound(ends[0], ends[1]), refs, typeId));
        }

        /// <summary>[id] the element; [id, n] face n of its box; [id, "exterior|interior|top|bottom"] a host's face; [id, "left|right|..."] an instance's reference.</summary>
        static Reference Ref(Document doc, JsonElement r)
        {
            var e = doc.GetElement(new ElementId(r[0].GetInt64())) ?? throw new NotSupportedException("Dimension reference to a missing element " + r[0]);
            if (r.GetArrayLength() < 2) return new Reference(e);
            if (r[1].ValueKind == JsonValueKind.Number) return new Reference(e, r[1].GetInt32());
            string name = r[1].GetString();
            IList<Reference> found = e is HostObject h ? name switch
            {
                "exterior" => HostObjectUtils.GetSideFaces(h, ShellLayerType.Exterior),
                "interior" => HostObjectUtils.GetSideFaces(h, ShellLayerType.Interior),
                "top" => HostObjectUtils.GetTopFaces(h),
                "bottom" => HostObjectUtils.GetBottomFaces(h),
                _ => null,
            } : e is FamilyInstance fi && Enum.TryParse<FamilyInstanceReferenceType>(name, true, out var t) ? fi.GetReferences(t) : null;
            return found?.FirstOrDefault() ?? throw new NotSupportedException($"Element {e.Id} has no reference '{name}'.");
        }
    }
}

// Stand-in of the host API (Revit), used to build and run the add-in here.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitException = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>The document's factory of new elements (Document.Create).</summary>
    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document document) { doc = document; }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            doc.CheckModifiable();
            var typeId = dimensionType?.Id ?? doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
            if (typeId == ElementId.InvalidElementId)
                typeId = doc.All.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear)?.Id ?? ElementId.InvalidElementId;
            return doc.AddElement(Dimension.Build(doc, view, line, references?.Items, typeId));
        }

        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            doc.CheckModifiable();
            var e = doc.GetElement(reference) ?? throw new RevitException.ArgumentException("The reference is not to an element of the document.");
            if (e.GetGeometryObjectFromReference(reference) is PlanarFace f && Math.Abs((refPt - f.Origin).DotProduct(f.FaceNormal)) > 1e-6)
                throw new RevitException.InvalidOperationException("The reference point is not on the referenced face.");
            var typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.SpotElevationType);
            if (typeId == ElementId.InvalidElementId)
                typeId = doc.All.OfType<SpotDimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.SpotElevation)?.Id
                    ?? throw new RevitException.InvalidOperationException("The document has no spot elevation type.");
            return doc.AddElement(new SpotDimension
            {
                refs = new List<Reference> { reference }, Start = refPt, Dir = XYZ.BasisZ, OwnerViewId = view.Id, typeId = typeId,
                origin = origin, bend = bend, end = end, refPoint = refPt, hasLeader = hasLeader,
            });
        }

        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            CheckInPlane(curve, sketchPlane);
            return (ModelCurve)AddCurve(curve, false, BuiltInCategory.OST_Lines, null, sketchPlane);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view is View3D)
                throw new RevitException.ArgumentException("Detail curves cannot be drawn in a 3D view.");
            return (DetailCurve)AddCurve(geometryCurve, true, BuiltInCategory.OST_Lines, view.Id, view.SketchPlane);
        }

        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView)
        {
            if (areaView.ViewType != ViewType.AreaPlan) throw new RevitException.ArgumentException("The view is not an area plan.");
            CheckInPlane(geometryCurve, sketchPlane);
            return (ModelCurve)AddCurve(geometryCurve, false, BuiltInCategory.OST_AreaSchemeLines, areaView.Id, sketchPlane);
        }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            if (view is not ViewPlan) throw new RevitException.ArgumentException("Room boundary lines need a plan view.");
            var result = new ModelCurveArray();
            foreach (Curve c in curves) CheckInPlane(c, sketchPlane);
            foreach (Curve c in curves)
                result.Append((ModelCurve)AddCurve(c, false, BuiltInCategory.OST_RoomSeparationLines, view.Id, sketchPlane));
            return result;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            NewFamilyInstance(location, symbol, null, level, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new RevitException.ArgumentException("The symbol is not active.");
            doc.CheckModifiable();
            // The structuralType argument is ignored in this stub, whereas Revit uses it to create
            // the instance as a structural beam, brace, column or footing.
            var fi = new FamilyInstance
            {
                typeId = symbol.Id, hostId = host?.Id ?? ElementId.InvalidElementId,
                LevelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId,
            };
            fi.Location = new LocationPoint { Owner = fi, point = location };
            return doc.AddElement(fi);
        }

        public Group PlaceGroup(XYZ location, GroupType groupType)
        {
            doc.CheckModifiable();
            return groupType.Place(location);
        }

        /// <summary>Groups the elements under a new group type; the group's point is the centre of their box at its base.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            doc.CheckModifiable();
            var members = elementIds?.Select(id => doc.GetElement(id)
                ?? throw new RevitException.ArgumentException($"The element {id} is not in the document.")).ToList();
            if (members == null || members.Count == 0) throw new RevitException.ArgumentException("No elements to group.");
            if (members.Any(e => e.GroupId != ElementId.InvalidElementId || e is ElementType || e is View))
                throw new RevitException.ArgumentException("One or more elements cannot be grouped.");
            var boxes = members.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            var point = boxes.Count == 0 ? XYZ.Zero : new XYZ((boxes.Min(b => b.Min.X) + boxes.Max(b => b.Max.X)) / 2,
                (boxes.Min(b => b.Min.Y) + boxes.Max(b => b.Max.Y)) / 2, boxes.Min(b => b.Min.Z));
            var names = doc.All.OfType<GroupType>().Select(t => t.Name).ToHashSet();
            int n = 1;
            while (names.Contains("Group " + n)) n++;
            var type = doc.AddElement(new GroupType { name = "Group " + n });
            return Group.Create(doc, type, point, members.Select(e => e.Id));
        }

        CurveElement AddCurve(Curve c, bool detail, BuiltInCategory cat, ElementId view, SketchPlane sp)
        {
            var e = CurveElement.Make(c, detail, cat, view, sp);
            if (!detail) e.LevelId = CurveElement.LevelAt(doc, sp?.GetPlane());
            return doc.AddElement(e);
        }

        static void CheckInPlane(Curve c, SketchPlane sp)
        {
            var p = sp.GetPlane();
            var pts = c is Arc a ? new List<XYZ> { a.Center, a.Center + a.XDirection, a.Center + a.YDirection } : c.Tessellate();
            if (pts.Any(x => Math.Abs((x - p.Origin).DotProduct(p.Normal)) > 1e-6))
                throw new RevitException.ArgumentException("The curve is not in the plane of the sketch plane.");
        }
    }
}

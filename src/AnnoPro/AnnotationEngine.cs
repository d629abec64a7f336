/*
 * Turns the elements inside a bounding box into continuous dimensions. Run collects the elements,
 * and ClassifyElements sorts their ids by category into a DimSession. A grid of model lines is
 * then built from the wall ids. ProcessModelLineGrid walks each line and gathers perpendicular
 * references from walls, mullions and nearby doors, windows and columns. It asks DimService for a
 * dimension along the line when there are at least two references and the set differs from those
 * already dimensioned in the same group, and it deletes each model line once that line has been
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AnnoPro
{
    internal static class AnnotationEngine
    {
        // ─── Element classification ───────────────────────────────────────────

        // Classify selected elements into per-category lists in one pass.
        public static DimSession ClassifyElements(IList<Element> elements)
        {
            // Each element lands in at most one list because the tests form an else-if chain;
            // curtain walls, categories switched off in AppConfig and any other kind of element
            // are skipped.
            var session = new DimSession();
            foreach (var element in elements)
            {
                if (element is Wall w && w.WallType.Kind != WallKind.Curtain)
                    session.WallIds.Add(element.Id);
                else if (element is Mullion && AppConfig.AppConfig.DimMullions)
                    session.MullionIds.Add(element.Id);
                else if (element is FamilyInstance door && door.Category.BuiltInCategory == BuiltInCategory.OST_Doors && AppConfig.AppConfig.DimDoors)
                    session.DoorIds.Add(element.Id);
                else if (element is FamilyInstance window && window.Category.BuiltInCategory == BuiltInCategory.OST_Windows && AppConfig.AppConfig.DimWindows)
                    session.WindowIds.Add(element.Id);
                else if (element is FamilyInstance column && (column.Category.BuiltInCategory == BuiltInCategory.OST_Columns || column.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns) && AppConfig.AppConfig.DimColumns)
                    session.ColumnIds.Add(element.Id);
            }
            return session;
        }

        // ─── Reference collection ─────────────────────────────────────────────

        // function supplies the perpendicular references of one element, e.g. for walls or mullions.
        // The collected references are sorted along the model line.
        public static List<Reference> GetAllPerpReferences(
            Document doc,
            List<ElementId> elementIds,
            ElementId modelLineId,
            Func<ModelLine, Element, List<Reference>> function)
        {
            // The empty list is returned when the id does not resolve to a ModelLine, so callers
            // can AddRange the result without checks.
            var allReferences = new List<Reference>();
            if (!(doc.GetElement(modelLineId) is ModelLine modelLine)) { return allReferences; }
            try
            {
                foreach (var elementId in elementIds)
                {
                    Element element = doc.GetElement(elementId);
                    // function may return an empty list; only non-empty results are appended.
                    var references = function(modelLine, element);
                    if (references.Count > 0) { allReferences.AddRange(references); }
                }

                // Sorting key: each reference is projected onto the line's direction, measured
                // from the line's start point.
                Curve modelLineCurve = modelLine.GeometryCurve;
                XYZ lineStart = modelLineCurve.GetEndPoint(0);
                XYZ lineDir = ((Line)modelLineCurve).Direction;
                // Finds a point for the reference and returns its signed distance along the line.
                // It tries the reference's GlobalPoint, then the centre of the referenced face
                // (the midpoint of its UV bounding box evaluated on the face), then the centre of
                // the element's bounding box, and uses 0 if none is found. Example: start (0,0,0),
                // direction (1,0,0) and point (3,2,0) give 3; a point behind the start gives a
                // negative value.
                double PositionAlongLine(Reference r)
                {
                    XYZ pt = r.GlobalPoint;
                    if (pt == null)
                    {
                        // Errors from the face lookup are swallowed so the bounding-box fallback
                        // still runs.
                        try
                        {
                            if (doc.GetElement(r.ElementId)?.GetGeometryObjectFromReference(r) is Face face)
                            {
                                BoundingBoxUV uv = face.GetBoundingBox();
                                if (uv != null) { pt = face.Evaluate((uv.Min + uv.Max) / 2.0); }
                            }
                        }
                        catch { }
                        if (pt == null)
                        {
                            BoundingBoxXYZ bb = doc.GetElement(r.ElementId)?.get_BoundingBox(null);
                            if (bb != null) { pt = (bb.Min + bb.Max) / 2.0; }
                        }
                    }
                    return pt == null ? 0.0 : (pt - lineStart).DotProduct(lineDir);
                }
                // Null references are dropped before sorting; OrderBy is stable, so references at
                // the same position keep their collection order.
                return allReferences.Where(r => r != null).OrderBy(PositionAlongLine).ToList();
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by function, is rethrown with a common prefix
                // and the original as the inner exception.
                throw new Exception($"Failed while checking for references: {ex.Message}", ex);
            }
        }

        // ─── FamilyInstance helpers ────────────────────────────────────────────

        // Visible instances of a category in the view, limited to the plan's level: used by ProcessModelLineGrid.
        private static List<FamilyInstance> GetVisibleInstances(Document doc, View activeView, BuiltInCategory category)
        {
            var collector = new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(category)
                .WhereElementIsNotElementType();

            // Only a ViewPlan has a GenLevel; for other views, or a plan without a level, no level
            // filter is applied and every visible instance of the category is returned.
            ElementId levelId = (activeView as ViewPlan)?.GenLevel?.Id;
            if (levelId != null && levelId != ElementId.InvalidElementId)
                collector = collector.WherePasses(new ElementLevelFilter(levelId));

            return collector.Cast<FamilyInstance>().ToList();
        }

        // ─── Grid processing ──────────────────────────────────────────────────

        private static void ProcessModelLineGrid(
            Document doc, View activeView,
            List<ElementId>[] modelLinesGridIds,
            DimSession session)
        {
            // Instances are collected once per call and reused for every model line; a category
            // turned off in AppConfig stays null and is skipped below.
            var doorElements = AppConfig.AppConfig.DimDoors ? GetVisibleInstances(doc, activeView, BuiltInCategory.OST_Doors) : null;
            var windowElements = AppConfig.AppConfig.DimWindows ? GetVisibleInstances(doc, activeView, BuiltInCategory.OST_Windows) : null;
            var columnElements = AppConfig.AppConfig.DimColumns ? GetVisibleInstances(doc, activeView, BuiltInCategory.OST_Columns) : null;
            var structuralColumnElements = AppConfig.AppConfig.DimColumns ? GetVisibleInstances(doc, activeView, BuiltInCategory.OST_StructuralColumns) : null;

            foreach (var modelLineIdGroup in modelLinesGridIds)
            {
                // Reset for each group, so identical reference sets are suppressed only among
                // lines of the same group.
                var previousReferences = new List<List<Reference>>();
                foreach (var modelLineId in modelLineIdGroup)
                {
                    ModifyService.ChangeModelLineColorCommand(doc, modelLineId);
                    // ChangeModelLineColorCommand runs before this check, so it is called even for
                    // ids that do not resolve to a ModelLine.
                    if (!(doc.GetElement(modelLineId) is ModelLine modelLine)) { continue; }

                    var allReferences = new List<Reference>();

                    // The wall and mullion lists are each sorted along the line but simply
                    // concatenated, and door, window and column references are appended after
                    // them.
                    allReferences.AddRange(GetAllPerpReferences(doc, session.WallIds, modelLineId, WallService.GetPerpendicularReferences));
                    allReferences.AddRange(GetAllPerpReferences(doc, session.MullionIds, modelLineId, MullionService.GetPerpendicularReferences));

                    if (doorElements != null || windowElements != null || columnElements != null || structuralColumnElements != null)
                    {
                        Line modelLineCurve = modelLine.GeometryCurve as Line;
                        XYZ lineDir = modelLineCurve.Direction;
                        XYZ lineStart = modelLineCurve.GetEndPoint(0);
                        double lineLength = lineStart.DistanceTo(modelLineCurve.GetEndPoint(1));
                        // outDir is lineDir rotated 90 degrees in the XY plane, so a dot product
                        // with it gives the sideways distance from the line.
                        XYZ outDir = new XYZ(-lineDir.Y, lineDir.X, 0);
                        double wallTol = AppConfig.AppConfig.WallTolerance;

                        foreach (var group in new[] { doorElements, windowElements })
                        {
                            if (group == null) continue;
                            foreach (var instance in group)
                            {
                                XYZ loc = (instance.Location as LocationPoint)?.Point;
                                // Instances without a point location fall back to the centre of
                                // their bounding box; those without a bounding box are skipped.
                                if (loc == null) { var bb = instance.get_BoundingBox(null); if (bb == null) continue; loc = (bb.Min + bb.Max) / 2.0; }
                                // An instance counts only if its location lies within
                                // WallTolerance of the line sideways and between the line's two
                                // ends along it. Example: for a line from (0,0,0) to (10,0,0) with
                                // tolerance 0.5, a door at (4,0.3,0) has offset 0.3 and t = 4 and
                                // is kept, while one at (12,0,0) has t = 12 and is skipped.
                                if (Math.Abs((loc - lineStart).DotProduct(outDir)) > wallTol) continue;
                                double t = (loc - lineStart).DotProduct(lineDir);
                                if (t < 0 || t > lineLength) continue;
                                allReferences.AddRange(FamilyInstanceService.GetPerpendicularReferences(modelLine, instance));
                            }
                        }

                        foreach (var group in new[] { columnElements, structuralColumnElements })
                        {
                            if (group == null) continue;
                            foreach (var instance in group)
                            {
                                XYZ loc = (instance.Location as LocationPoint)?.Point;
                                if (loc == null) { var bb = instance.get_BoundingBox(null); if (bb == null) continue; loc = (bb.Min + bb.Max) / 2.0; }
                                if (Math.Abs((loc - lineStart).DotProduct(outDir)) > wallTol) continue;
                                double t = (loc - lineStart).DotProduct(lineDir);
                                if (t < 0 || t > lineLength) continue;
                                // Columns use GetColumnReferences rather than the perpendicular
                                // references used for doors and windows.
                                allReferences.AddRange(FamilyInstanceService.GetColumnReferences(modelLine, instance));
                            }
                        }
                    }

                    // A dimension needs at least two references, so the line is deleted and
                    // skipped.
                    if (allReferences.Count < 2)
                    {
                        CreationService.DeleteModelLines(doc, new List<ElementId> { modelLineId });
                        continue;
                    }
                    // True when no earlier list in this group matches according to
                    // LogicService.AreListsEqual.
                    var distinctReferences = !previousReferences.Any(prev => LogicService.AreListsEqual(allReferences, prev));
                    if (distinctReferences && modelLine.GeometryCurve is Line gridLine)
                    {
                        DimService.CreateContinuousDimension(doc, activeView, allReferences, gridLine);
                        previousReferences.Add(allReferences);
                    }
                    // Every model line that reaches this point is deleted, whether or not a
                    // dimension was made.
                    CreationService.DeleteModelLines(doc, new List<ElementId> { modelLineId });
                }
            }
        }

        // ─── Entry point ─────────────────────────────────────────────────────

        public static Result Run(
            Document doc, View activeView,
            BoundingBoxXYZ boundingBox,
            double scale, double cutPlane,
            XYZ gridMin, XYZ gridMax,
            Transform viewTransform = null)
        {
            IList<Element> elementsInBox = SelectionService.GetElementsInBoundingBox(doc, boundingBox, activeView);
            // A null or empty result shows a dialog and returns Cancelled before any model lines
            // are created.
            if (elementsInBox == null || elementsInBox.Count == 0)
            {
                TaskDialog.Show("Selection", "No elements found in the bounding box.");
                return Result.Cancelled;
            }

            DimSession session = ClassifyElements(elementsInBox);

            // Only the wall ids shape the grid; the other categories are picked up line by line in
            // ProcessModelLineGrid.
            List<ElementId>[] modelLinesGridIds = GridService.CreateModellineGrid(doc, scale, gridMin, gridMax, cutPlane, session.WallIds, viewTransform);

            ProcessModelLineGrid(doc, activeView, modelLinesGridIds, session);

            // Succeeded is returned even when no line produced a dimension.
            return Result.Succeeded;
        }
    }
}

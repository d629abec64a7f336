using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AnnoPro
{
    /// <summary>
    /// Run from an Area Plan view. Collects walls (from the active scope box or by picking),
    /// traces the outer boundary, shifts each wall centerline outward and creates
    /// Area Boundary lines in the view's level.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AreaBoundaryFromOuterWallsCmd : IExternalCommand
    {
        const double OffsetCm = 25.0;
        // cm → Revit native (feet)
        const double OffsetFt = OffsetCm / 30.48;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                App.NavigateSettingsTo(SettingsPage.General);
                UIDocument   uidoc   = commandData.Application.ActiveUIDocument;
                Document     doc     = uidoc.Document;
                Autodesk.Revit.DB.View view = doc.ActiveView;

                if (view.ViewType != ViewType.AreaPlan)
                {
                    TaskDialog.Show("Area Boundary", "Run this command in an Area Plan view.");
                    return Result.Cancelled;
                }

                // Level from the view's associated level
                ViewPlan viewPlan = view as ViewPlan;
                Level?   level    = viewPlan?.GenLevel;
                if (level == null)
                {
                    TaskDialog.Show("Area Boundary", "Could not determine the level associated with this view.");
                    return Result.Cancelled;
                }
                ElementId levelId = level.Id;

                // Either auto-collect all walls in the active scope box, or fall back to manual pick.
                List<Wall> allWalls;
                if (AppConfig.AppConfig.UseScopeBoxMode)
                {
                    Element? owningScopeBox = SelectionService.GetActiveScopeBox(uidoc, doc);
                    allWalls = CollectWallsInScopeBox(doc, view, owningScopeBox, levelId);
                }
                else
                {
                    IList<Reference> pickedRefs;
                    try
                    {
                        pickedRefs = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new OuterWallsService.WallSelectionFilter(levelId),
                            "Select outer walls, then press Finish");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    // An empty pick means there is nothing to trace, so this counts as a cancel,
                    // not a failure.
                    if (pickedRefs == null || pickedRefs.Count == 0) return Result.Cancelled;

                    allWalls = pickedRefs
                        .Select(r => doc.GetElement(r) as Wall)
                        .Where(w => w != null)
                        .ToList();
                }

                // Trace the outer boundary
                List<Wall> outerWalls = OuterWallsService.TraceExteriorBoundary(allWalls);

                // Compute offset lines
                double levelElevation = level.Elevation; // feet
                List<Line> boundaryLines = ComputeBoundaryLines(outerWalls, levelElevation);

                // No lines are created and no transaction is opened, so the model is left
                // untouched.
                if (boundaryLines.Count == 0)
                {
                    TaskDialog.Show("Area Boundary", "No boundary lines could be computed from the selected walls.");
                    return Result.Cancelled;
                }

                using Transaction tx = new Transaction(doc, "Create Area Boundary");
                tx.Start();

                // Create a horizontal sketch plane at the level elevation
                Plane plane = Plane.CreateByNormalAndOrigin(
                    XYZ.BasisZ,
                    new XYZ(0, 0, levelElevation));
                // Boundary lines need a sketch plane at the level elevation because every computed
                // point was given that Z.
                SketchPlane sketchPlane = SketchPlane.Create(doc, plane);

                // NewAreaBoundaryLine must run inside the open transaction. If any call throws,
                // the transaction is disposed without commit and every line already made is rolled
                // back.
                foreach (Line line in boundaryLines)
                    doc.Create.NewAreaBoundaryLine(sketchPlane, line, viewPlan);

                tx.Commit();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // This also catches a cancel raised after the pick step.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit shows message to the user when Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }

        static List<Line> ComputeBoundaryLines(List<Wall> walls, double levelElevation)
        {
            // An empty list makes Execute report that no lines could be computed.
            if (walls.Count == 0) return new List<Line>();

            // Step 1 — shift each wall centerline along its orientation by (OffsetFt - width/2)
            // Step 2 — find miter knuckles instead of rectangle corners
            // ─────────────────────────────────────────────────────────────────

            var entries = new List<(Line line, XYZ start, XYZ end, XYZ dir)>();
            foreach (var wall in walls)
            {
                Line? line = (wall.Location as LocationCurve)?.Curve as Line;
                if (line == null) continue;

                // Z is dropped before normalizing so the shift stays horizontal even if
                // Orientation has a vertical part.
                XYZ outward  = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
                // The shift from the centerline is OffsetFt minus half the wall width. A 0.5 ft
                // wall shifts 0.8202 − 0.25 = 0.5702 ft. Any wall wider than 2 × OffsetFt (about
                // 1.64 ft) gets a negative shift and moves inward.
                double off   = OffsetFt - wall.Width / 2.0;

                XYZ rawS = line.GetEndPoint(0);
                XYZ rawE = line.GetEndPoint(1);

                XYZ s = new XYZ(rawS.X + outward.X * off, rawS.Y + outward.Y * off, levelElevation);
                XYZ e = new XYZ(rawE.X + outward.X * off, rawE.Y + outward.Y * off, levelElevation);

                // A near-zero shifted segment would divide by a near-zero length on the next line.
                if (s.DistanceTo(e) < 0.001) continue; // near-zero edge case

                double len = s.DistanceTo(e);
                // Dividing by the length makes dir unit length, which the knuckle step relies on
                // for t.
                var dir = new XYZ(e.X - s.X, e.Y - s.Y, 0) / len;
                entries.Add((line, s, e, dir));
            }

            if (entries.Count == 0) return new List<Line>();

            // For each wall, try to extend each endpoint to intersect a neighbouring
            // wall's offset segment (miter knuckle instead of rectangle corner).
            int n = entries.Count;
            var endpoints = new XYZ[2 * n]; // [2i]=start endpoint, [2i+1]=end endpoint

            for (int i = 0; i < n; i++)
            {
                var (orig, iStart, iEnd, iDir) = entries[i];

                for (int endIdx = 0; endIdx < 2; endIdx++)
                {
                    XYZ pt = endIdx == 0
                        ? orig.GetEndPoint(0)
                        : orig.GetEndPoint(1);

                    // Offset point for this endpoint
                    XYZ insetPt = endIdx == 0 ? iStart : iEnd;

                    // Find the closest connected neighbour
                    double bestDist  = 1.5; // accept only well-connected joints
                    int    bestJ     = -1;

                    for (int j = 0; j < n; j++)
                    {
                        if (j == i) continue;

                        Line nLine = entries[j].line;

                        // Try both endpoints of the neighbour
                        foreach (XYZ nPt in new[] { nLine.GetEndPoint(0), nLine.GetEndPoint(1) })
                        {
                            // Neighbours are matched on the original centerline endpoints, not the
                            // shifted ones. The distance is measured in plan only, so level
                            // differences in Z never prevent a match.
                            double d = new XYZ(pt.X - nPt.X, pt.Y - nPt.Y, 0).GetLength();
                            if (d < bestDist)
                            {
                                bestDist   = d;
                                bestJ      = j;
                            }
                        }
                    }

                    if (bestJ < 0)
                    {
                        // No neighbour close enough — keep the offset endpoint
                        endpoints[2 * i + endIdx] = insetPt;
                        continue;
                    }

                    // Intersect this wall's offset direction with the neighbour's offset direction
                    XYZ nDir = entries[bestJ].dir;

                    // This is the 2D cross product of the two directions. Near zero means parallel
                    // or collinear segments with no single crossing, so the shifted endpoint is
                    // kept.
                    double denom = nDir.X * iDir.Y - iDir.X * nDir.Y;
                    if (Math.Abs(denom) < 1e-6)
                    {
                        endpoints[2 * i + endIdx] = insetPt;
                        continue;
                    }

                    XYZ nStart = entries[bestJ].start;
                    double dx  = nStart.X - iStart.X;
                    double dy  = nStart.Y - iStart.Y;
                    // t is the distance along this wall's shifted line from iStart, because iDir
                    // is unit length. It comes from solving iStart + t·iDir = nStart + u·nDir.
                    // Because it is measured from iStart, the same formula serves both endpoints.
                    double t   = (-dx * nDir.Y + nDir.X * dy) / denom;

                    XYZ knuckle = new XYZ(
                        iStart.X + t * iDir.X,
                        iStart.Y + t * iDir.Y,
                        levelElevation);

                    // Guard against pathological knuckle (too far from original)
                    endpoints[2 * i + endIdx] = knuckle.DistanceTo(insetPt) <= 3.0
                        ? knuckle
                        : insetPt;
                }
            }

            // Step 3 — snap sequential endpoints that nearly coincide
            //          to eliminate tiny gaps from slight angular mismatches
            // ─────────────────────────────────────────────────────────────────
            var clusterPoints = new List<XYZ>();
            var indices = new int[2 * n];

            for (int i = 0; i < 2 * n; i++)
            {
                XYZ pt = endpoints[i];
                // Every slot is filled by the loop above, so this branch only matters if that loop
                // is changed to skip slots.
                if (pt == null) { indices[i] = -1; continue; }

                int matched = -1;
                for (int j = 0; j < clusterPoints.Count; j++)
                {
                    // Points within 0.1 ft merge greedily into the first cluster found. Each merge
                    // averages the stored point with the new one, so later points weigh more and
                    // the result depends on wall order.
                    if (clusterPoints[j].DistanceTo(pt) < 0.1)
                    {
                        matched = j;
                        break;
                    }
                }

                if (matched < 0)
                {
                    matched = clusterPoints.Count;
                    clusterPoints.Add(pt);
                }
                else
                {
                    // Snap existing entry to the midpoint.
                    var prev = clusterPoints[matched];
                    // Z is reset to the level elevation so merged points stay on the sketch plane.
                    clusterPoints[matched] = new XYZ(
                        (prev.X + pt.X) / 2,
                        (prev.Y + pt.Y) / 2,
                        levelElevation);
                }

                indices[i] = matched;
            }

            // Build final lines from remapped endpoints
            var lines = new List<Line>();
            for (int i = 0; i < n; i++)
            {
                int si = indices[2 * i];
                int ei = indices[2 * i + 1];
                // A negative index marks an endpoint that never got a cluster.
                if (si < 0 || ei < 0) continue;

                XYZ s = clusterPoints[si];
                XYZ e = clusterPoints[ei];

                // After snapping, both ends of a short wall can land in one cluster and collapse
                // to a near-zero length.
                if (s.DistanceTo(e) < 0.001) continue;

                // Line.CreateBound throws on lines shorter than Revit's minimum length, which can
                // exceed 0.001 ft. Such lines are dropped instead of failing the whole command.
                try { lines.Add(Line.CreateBound(s, e)); }
                catch { /* skip zero-length / degenerate lines */ }
            }

            return lines;
        }
        /// <summary>
        /// Collects all walls in the active view whose bounding box intersects the
        /// scope box's bounding box. Walls are also constrained to the view's level
        /// so that walls belonging to other floors don't end up in the boundary.
        /// </summary>
        static List<Wall> CollectWallsInScopeBox(
            Document doc,
            Autodesk.Revit.DB.View activeView,
            Element? scopeBox,
            ElementId levelId)
        {
            var (min, max, _) = SelectionService.GetScopeBoxMinMaxPts(scopeBox);
            var outline = new Outline(min, max);

            // Collecting by view id limits walls to those visible in the active view before the
            // bounding box test.
            var collector = new FilteredElementCollector(doc, activeView.Id)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline));

            var wallFilter = new OuterWallsService.WallSelectionFilter(levelId);

            // The same level filter used for manual picking also limits the scope box mode, so
            // both modes accept the same walls.
            return collector
                .Cast<Wall>()
                .Where(w => wallFilter.AllowElement(w))
                .ToList();
        }
    }
}

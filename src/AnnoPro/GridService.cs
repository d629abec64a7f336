/*
 * Builds a set of straight model lines across a rectangular crop region, one for each distinct
 * wall position. Straight walls are sorted into view-horizontal and view-vertical groups. Each
 * group is ordered shortest first, thinned so overlapping walls share one position, and merged by
 * tolerance. Each surviving position becomes a line spanning the crop rectangle at the cut-plane
 * height, pushed clear of parallel walls before creation. Coordinates go through an optional view
 * transform in both directions.
 */
using Autodesk.Revit.DB;

namespace AnnoPro;

internal class GridService
{
    /// <summary>
    /// point1 and point2 are corners in view-local coordinates, or world coordinates when viewT is
    /// null. The result is a two-element array: the ids of lines at X positions (running along Y)
    /// and the ids of lines at Y positions (running along X).
    /// </summary>
    public static List<ElementId>[] CreateModellineGrid(Document doc, double scale, XYZ point1, XYZ point2, double cutPlane, List<ElementId> wallIds, Transform? viewT = null)
    {
        var listIdOX = new List<ElementId>();
        var listIdOY = new List<ElementId>();

        // Both tolerances scale linearly with scale. For example, a scale of 1 gives a 0.25 ft
        // wall clearance offset and a 0.5 ft merge distance.
        var snapTol = scale / 4.0;
        var mergeTol = scale / 2.0;

        var cropMinX = Math.Min(point1.X, point2.X);
        var cropMaxX = Math.Max(point1.X, point2.X);
        var cropMinY = Math.Min(point1.Y, point2.Y);
        var cropMaxY = Math.Max(point1.Y, point2.Y);

        // Without a transform, the world X and Y axes serve as the view axes.
        var viewXAxis = viewT?.BasisX ?? XYZ.BasisX;
        var viewYAxis = viewT?.BasisY ?? XYZ.BasisY;

        // Store wall info: (midpoint, minCoord, maxCoord, wallLength)
        var wallsAlongX = new List<(double posX, double minX, double maxX, double wallLength)>();
        var wallsAlongY = new List<(double posY, double minY, double maxY, double wallLength)>();

        foreach (var wallId in wallIds)
        {
            if (doc.GetElement(wallId) is not Wall wall)
                continue;

            if (wall.Location is not LocationCurve lc)
                continue;

            if (lc.Curve is not Line line)
                continue;

            var dir = line.Direction.Normalize();
            var dotX = Math.Abs(dir.DotProduct(viewXAxis));
            var dotY = Math.Abs(dir.DotProduct(viewYAxis));

            // For a direction lying in the view plane, one of the two dots is always at least
            // about 0.707. This test therefore drops only walls whose direction leans well out of
            // that plane.
            if (dotX < 0.5 && dotY < 0.5)
                continue;

            var pt0Local = ToLocal(line.GetEndPoint(0), viewT);
            var pt1Local = ToLocal(line.GetEndPoint(1), viewT);
            var wallLength = line.Length;

            if (dotX >= dotY)
            {
                // Wall runs horizontally — record its X midpoint and X extent
                var posX = (pt0Local.X + pt1Local.X) / 2.0;
                var xMin = Math.Min(pt0Local.X, pt1Local.X);
                var xMax = Math.Max(pt0Local.X, pt1Local.X);
                wallsAlongX.Add((posX, xMin, xMax, wallLength));
            }
            else
            {
                // Wall runs vertically — record its Y midpoint and Y extent
                var posY = (pt0Local.Y + pt1Local.Y) / 2.0;
                var yMin = Math.Min(pt0Local.Y, pt1Local.Y);
                var yMax = Math.Max(pt0Local.Y, pt1Local.Y);
                wallsAlongY.Add((posY, yMin, yMax, wallLength));
            }
        }

        // Shorter walls claim positions first, so a long wall spanning several short ones is
        // absorbed rather than forcing its own midpoint.
        wallsAlongX.Sort((a, b) => a.wallLength.CompareTo(b.wallLength));
        wallsAlongY.Sort((a, b) => a.wallLength.CompareTo(b.wallLength));

        // Deduplicate: skip any position already covered by a wall's [min,max] range ± mergeTol.
        var gridPositionsX = new List<double>(); // vertical grids crossing horizontal walls — positions along X
        foreach (var (posX, wMin, wMax, _) in wallsAlongX)
        {
            // For example, with mergeTol 0.5, wall A spanning X 0–4 adds position 2. Wall B
            // spanning 1–10 is then skipped, because 2 lies inside [0.5, 10.5].
            if (!gridPositionsX.Any(x => x >= wMin - mergeTol && x <= wMax + mergeTol))
                gridPositionsX.Add(posX);
        }

        var gridPositionsY = new List<double>(); // horizontal grids crossing vertical walls — positions along Y
        foreach (var (posY, wMin, wMax, _) in wallsAlongY)
        {
            if (!gridPositionsY.Any(y => y >= wMin - mergeTol && y <= wMax + mergeTol))
                gridPositionsY.Add(posY);
        }

        gridPositionsX = MergeClosePositions(gridPositionsX, mergeTol);
        gridPositionsY = MergeClosePositions(gridPositionsY, mergeTol);

        // Create modellines across the crop region, moved clear of parallel walls
        foreach (var x in gridPositionsX)
        {
            // Each line spans the full crop height at this X, converted to world coordinates with
            // its Z forced to cutPlane.
            var pt1World = ToWorld(new XYZ(x, cropMinY, 0), viewT, cutPlane);
            var pt2World = ToWorld(new XYZ(x, cropMaxY, 0), viewT, cutPlane);
            var tempLine = Line.CreateBound(pt1World, pt2World);
            var safeLine = GetNonIntersectingGridLine(doc, tempLine, snapTol, wallIds);

            var modelLine = CreationService.CreateModelLine(doc, safeLine.GetEndPoint(0), safeLine.GetEndPoint(1));
            listIdOX.Add(modelLine.Id);
        }

        foreach (var y in gridPositionsY)
        {
            var pt1World = ToWorld(new XYZ(cropMinX, y, 0), viewT, cutPlane);
            var pt2World = ToWorld(new XYZ(cropMaxX, y, 0), viewT, cutPlane);
            var tempLine = Line.CreateBound(pt1World, pt2World);
            var safeLine = GetNonIntersectingGridLine(doc, tempLine, snapTol, wallIds);

            var modelLine = CreationService.CreateModelLine(doc, safeLine.GetEndPoint(0), safeLine.GetEndPoint(1));
            listIdOY.Add(modelLine.Id);
        }

        return [listIdOX, listIdOY];
    }

    /// <summary>
    /// Applies the transform to the local point, then discards the resulting Z in favour of worldZ,
    /// so every created line lies flat at that height.
    /// </summary>
    private static XYZ ToWorld(XYZ localXY, Transform? viewT, double worldZ)
    {
        if (viewT is not null)
        {
            var world = viewT.OfPoint(localXY);
            return new XYZ(world.X, world.Y, worldZ);
        }

        return new XYZ(localXY.X, localXY.Y, worldZ);
    }

    /// <summary>
    /// Inverts the transform on each call to map a world point into the view's local frame.
    /// </summary>
    private static XYZ ToLocal(XYZ worldPt, Transform? viewT)
    {
        if (viewT is null) return worldPt;
        return viewT.Inverse.OfPoint(worldPt);
    }

    /// <summary>
    /// Sorts ascending and keeps a value only when it is more than tolerance above the last kept
    /// value, not the last value seen. For example, with tolerance 0.5, the input [1.0, 1.3, 1.9]
    /// gives [1.0, 1.9]. Starting from double.MinValue makes the first value always kept.
    /// </summary>
    private static List<double> MergeClosePositions(IEnumerable<double> positions, double tolerance)
    {
        var result = new List<double>();
        var lastAdded = double.MinValue;

        foreach (var pos in positions.OrderBy(p => p))
        {
            if (pos - lastAdded > tolerance)
            {
                result.Add(pos);
                lastAdded = pos;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the line against every listed wall in order. Each wall that is nearly parallel and
    /// too close shifts the line sideways in the XY plane, and the final shifted line is returned.
    /// Its direction and length never change.
    /// </summary>
    public static Line GetNonIntersectingGridLine(Document doc, Line gridLine, double offsetDistance, List<ElementId> wallIds)
    {
        var gridStart = gridLine.GetEndPoint(0);
        var gridEnd = gridLine.GetEndPoint(1);
        var gridDirection = (gridEnd - gridStart).Normalize();

        var wallsToCheck = wallIds
            .Select(id => doc.GetElement(id) as Wall)
            .Where(w => w != null)
            .ToList();

        foreach (var wall in wallsToCheck)
        {
            var wallCurve = wall.Location as LocationCurve;
            var wallLine = wallCurve?.Curve as Line;
            if (wallLine == null)
                continue;

            var wallDirection = wallLine.Direction.Normalize();
            var dotProduct = Math.Abs(gridDirection.DotProduct(wallDirection));
            const double parallelThreshold = 0.999;
            // A threshold of 0.999 allows roughly 2.5 degrees, so only walls almost exactly
            // parallel to the line can push it.
            if (dotProduct >= parallelThreshold)
            {
                // Compute the normal perpendicular to the grid direction (XY plane perpendicular)
                var perpendicular = new XYZ(-gridDirection.Y, gridDirection.X, 0).Normalize();

                // Distance from the grid line to the wall line along the normal
                var dist = Math.Abs(
                    gridLine.GetEndPoint(0).DotProduct(perpendicular) - wallLine.GetEndPoint(0).DotProduct(perpendicular)
                );

                var wallHalfWidth = wall.Width / 2.0;

                var minClearance = AppConfig.AppConfig.MinLineClearance;
                var effectiveOffset = Math.Max(offsetDistance, minClearance);
                // The line is moved just far enough to sit exactly halfWidth + effectiveOffset
                // from the wall axis. For example, a half width of 0.5 and an offset of 0.25 at
                // distance 0.3 give a 0.45 shift, leaving 0.75. A line lying exactly on the axis
                // moves to the negative side.
                if (dist < wallHalfWidth + effectiveOffset)
                {
                    var sign = gridLine.GetEndPoint(0).DotProduct(perpendicular) > wallLine.GetEndPoint(0).DotProduct(perpendicular) ? 1.0 : -1.0;
                    var offset = perpendicular * sign * (wallHalfWidth + effectiveOffset - dist);

                    var newStart = gridLine.GetEndPoint(0) + offset;
                    var newEnd = gridLine.GetEndPoint(1) + offset;

                    gridLine = Line.CreateBound(newStart, newEnd);
                }
            }
        }

        return gridLine;
    }
}

/*
 * Collects Revit references on a family instance that a dimension along a straight model line can
 * attach to. GetPerpendicularReferences first checks the element: it must be a family instance
 * hosted by a straight wall that runs parallel to the line, and doors must not be narrower than
 * AppConfig.MinDoorWidth. GetColumnReferences skips those checks. Both methods then return the
 * instance's Left and Right references, or fall back to casting rays along the line in a 3D view
 * from ViewUtils. Each failed precondition returns an empty list rather than throwing.
 */
using Autodesk.Revit.DB;

namespace AnnoPro;


internal static class FamilyInstanceService
{
    /// <summary>
    /// Returns an empty list when the element is not a FamilyInstance, the model line is not
    /// straight, the host is not a straight wall, or the line is not parallel to that wall. It also
    /// returns an empty list for a door found below the width threshold. Otherwise it returns the
    /// family's Left/Right references or, failing those, up to two ray-cast face references.
    /// </summary>
    public static List<Reference> GetPerpendicularReferences(ModelLine modelLine, Element element)
    {
        var instance = element as FamilyInstance;
        var references = new List<Reference>();

        if (instance == null)
            return references;

        var line = modelLine.GeometryCurve as Line;
        if (line == null)
            return references;

        var lineDirection = line.Direction;

        // Check if line is parallel to the host wall
        var host = instance.Host as Wall;
        if (host == null)
            return references;

        var wallCurve = host.Location as LocationCurve;
        var wallLine = wallCurve?.Curve as Line;
        if (wallLine == null)
            return references;

        var wallDirection = wallLine.Direction;
        // Both directions are unit vectors, so the dot product is the cosine of the angle between
        // them. A value of 0.99 allows about 8 degrees either way, and opposite directions also
        // pass because the absolute value is taken.
        var isParallelToHost = Math.Abs(wallDirection.DotProduct(lineDirection)) >= 0.99;

        if (!isParallelToHost)
            return references;

        // Filter doors by width
        if (instance.Category?.BuiltInCategory == BuiltInCategory.OST_Doors)
        {
            var minDoorWidth = AppConfig.AppConfig.MinDoorWidth;
            // A threshold of zero or less turns off door filtering entirely, so every door goes on
            // to reference collection.
            if (minDoorWidth > 0)
            {
                // Reads the width from the instance first and falls back to the type's parameter.
                // A missing value or one that is not positive becomes NaN, which starts the
                // geometric fallbacks below.
                var doorWidthParam = instance.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                                     ?? instance.Symbol?.get_Parameter(BuiltInParameter.DOOR_WIDTH);

                // Door width parameter returns Internal Units (feet) — feet→cm: × 30.48
                var paramWidthFt = (doorWidthParam != null && doorWidthParam.AsDouble() > 0)
                    ? doorWidthParam.AsDouble()
                    : double.NaN;
                var widthSource = "DOOR_WIDTH param";

                // Fallback: geometry reference measurement
                 if (double.IsNaN(paramWidthFt))
                {
                    try
                    {
                        var refsLeft  = instance.GetReferences(FamilyInstanceReferenceType.Left);
                        var refsRight = instance.GetReferences(FamilyInstanceReferenceType.Right);
                        if (refsLeft != null && refsLeft.Count > 0 && refsRight != null && refsRight.Count > 0)
                        {
                            var leftObj  = instance.GetGeometryObjectFromReference(refsLeft[0]);
                            var rightObj = instance.GetGeometryObjectFromReference(refsRight[0]);
                            if (leftObj is Face leftFace && rightObj is Face rightFace)
                            {
                                var uvL = leftFace.GetBoundingBox();
                                var uvR = rightFace.GetBoundingBox();
                                var pL  = leftFace.Evaluate((uvL.Min + uvL.Max) / 2.0);
                                var pR  = rightFace.Evaluate((uvR.Min + uvR.Max) / 2.0);
                                // The width is the gap between the midpoints of the Left and Right
                                // faces, measured along the line direction only, so depth and
                                // height offsets between the faces are ignored.
                                paramWidthFt  = Math.Abs(pL.DotProduct(lineDirection) - pR.DotProduct(lineDirection));
                                widthSource   = "L/R refs";
                            }
                        }
                    }
                    catch { /* GetReferences may throw for some door families */ }
                }

                // Last resort: bounding box measurement along the line direction
                if (double.IsNaN(paramWidthFt))
                {
                    var bb = instance.get_BoundingBox(null);
                    if (bb != null)
                    {
                        // Measure the size along the line direction
                        var sizeX = bb.Max.X - bb.Min.X;
                        var sizeY = bb.Max.Y - bb.Min.Y;
                        // The model bounding box is axis-aligned, so it measures along whichever
                        // world axis the line follows more closely. For example, a line at 45
                        // degrees has |X| ≈ 0.707, which is above 0.5, so the X size is used.
                        paramWidthFt = Math.Abs(lineDirection.X) > 0.5 ? sizeX : sizeY;
                        widthSource  = "bbox fallback";
                    }
                }

                var widthCm = double.IsNaN(paramWidthFt) ? double.NaN : paramWidthFt * 30.48;
                DebugLogger.Log(
                    $"Door \"{instance.Name}\" (id={instance.Id})  [{widthSource}]"
                    + (double.IsNaN(paramWidthFt) ? "  width unavailable" : $"  width={paramWidthFt:F4} ft ({widthCm:F1} cm)")
                    + $"  minWidth={minDoorWidth:F4} ft ({minDoorWidth * 30.48:F1} cm)");

                // A width that stays NaN after all three methods counts as passing, so a door of
                // unknown width is kept. For example, with a minimum of 2.5 ft (76.2 cm), a 2.0 ft
                // door is skipped.
                if (!double.IsNaN(paramWidthFt) && paramWidthFt < minDoorWidth)
                {
                    DebugLogger.Log("  → SKIPPED (below threshold)");
                    return references;
                }
                DebugLogger.Log("  → INCLUDED");
            }
        }

        // Try to get references from the element geometry
        // Method 1: Use GetReferences if available (more efficient)
        try
        {
            // Any Left or Right reference found here ends the method without ray casting.
            var leftRefs = instance.GetReferences(FamilyInstanceReferenceType.Left);
            var rightRefs = instance.GetReferences(FamilyInstanceReferenceType.Right);

            if (leftRefs != null) references.AddRange(leftRefs);
            if (rightRefs != null) references.AddRange(rightRefs);
        }
        catch
        {
            // GetReferences might not be available for all families
        }

        if (references.Count > 0)
            return references;

        // Method 2: Use ray casting as fallback
        var doc = element.Document;
        var view3D = ViewUtils.Find3DViewForRayCast(doc);
        if (view3D == null)
            return references;

        var bbox = element.get_BoundingBox(null);
        if (bbox == null)
            return references;

        var targetElements = new List<ElementId> { element.Id };
        var intersector = new ReferenceIntersector(
            new ElementIdSetFilter(targetElements),
            FindReferenceTarget.Face,
            view3D);

        var center = (bbox.Min + bbox.Max) / 2.0;
        // Rays are cast at the model line's elevation, not the element's mid-height, so they must
        // cross the element at that Z to hit anything.
        var centerZ = line.GetEndPoint(0).Z;

        // Test rays in both directions along the line
        var testDirections = new[] { lineDirection, -lineDirection };

        foreach (var rayDir in testDirections)
        {
            // The origin sits 5 ft (Revit internal units) behind the bounding-box centre, opposite
            // the ray. A ray then enters the element from outside, unless the element extends more
            // than 5 ft from its centre in that direction.
            var origin = new XYZ(
                center.X - rayDir.X * 5.0,
                center.Y - rayDir.Y * 5.0,
                centerZ);

            var refResult = intersector.FindNearest(origin, rayDir);
            if (refResult?.GetReference() == null)
                continue;

            var reference = refResult.GetReference();
            // A hit is kept only when MullionService.IsNormalParallel accepts it for the line
            // direction, so faces seen edge-on or at an angle are dropped.
            if (!MullionService.IsNormalParallel(doc, reference, lineDirection))
                continue;

            references.Add(reference);
        }

        return references;
    }

    /// <summary>
    /// Follows the same steps as GetPerpendicularReferences but with no host-wall, parallelism or
    /// door-width checks. Any family instance on a straight model line yields its Left/Right
    /// references or the ray-cast fallback.
    /// </summary>
    public static List<Reference> GetColumnReferences(ModelLine modelLine, Element element)
    {
        var instance = element as FamilyInstance;
        var references = new List<Reference>();

        if (instance == null)
            return references;

        var line = modelLine.GeometryCurve as Line;
        if (line == null)
            return references;

        var lineDirection = line.Direction;

        // Try to get references from the element geometry
        try
        {
            var leftRefs = instance.GetReferences(FamilyInstanceReferenceType.Left);
            var rightRefs = instance.GetReferences(FamilyInstanceReferenceType.Right);

            if (leftRefs != null) references.AddRange(leftRefs);
            if (rightRefs != null) references.AddRange(rightRefs);
        }
        catch
        {
            // GetReferences might not be available for all families
        }

        if (references.Count > 0)
            return references;

        // Use ray casting as fallback
        var doc = element.Document;
        var view3D = ViewUtils.Find3DViewForRayCast(doc);
        if (view3D == null)
            return references;

        var bbox = element.get_BoundingBox(null);
        if (bbox == null)
            return references;

        var targetElements = new List<ElementId> { element.Id };
        var intersector = new ReferenceIntersector(
            new ElementIdSetFilter(targetElements),
            FindReferenceTarget.Face,
            view3D);

        var center = (bbox.Min + bbox.Max) / 2.0;
        var centerZ = line.GetEndPoint(0).Z;

        // Test rays in both directions along the line
        var testDirections = new[] { lineDirection, -lineDirection };

        foreach (var rayDir in testDirections)
        {
            var origin = new XYZ(
                center.X - rayDir.X * 5.0,
                center.Y - rayDir.Y * 5.0,
                centerZ);

            var refResult = intersector.FindNearest(origin, rayDir);
            if (refResult?.GetReference() == null)
                continue;

            var reference = refResult.GetReference();
            if (!MullionService.IsNormalParallel(doc, reference, lineDirection))
                continue;

            references.Add(reference);
        }

        return references;
    }
}

/*
 * Finds face references on a curtain-wall mullion that line up with a model line, by casting rays
 * at the mullion in a 3D view. GetPerpendicularReferences is the entry point: it drops mullions
 * whose bounding box does not overlap the line's widened X/Y range, requires both the line and the
 * mullion location to be straight, then calls GetMullionFaceReferences. That method fires two
 * opposite rays along the line direction at the line's height and keeps each hit face whose normal
 * is nearly parallel to the line. IsReferencePerpendicularToLine is a separate test that nothing
 * here calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AnnoPro
{
    /// <summary>
    /// Geometry helpers for MULLION detail placement.
    /// </summary>
    public static class MullionService
    {
        /// <summary>
        /// Returns zero, one or two references, one per ray at most. It returns an empty list when
        /// the mullion location is not a line or when no 3D view or bounding box is available.
        /// </summary>
        public static List<Reference> GetMullionFaceReferences(
            Document doc, Mullion mullion, ModelLine modelLine)
        {
            List<Reference> faceReferences   = new List<Reference>();
            if (mullion.LocationCurve is Line)
            {
                View3D view3D = ViewUtils.Find3DViewForRayCast(doc);

                if (view3D == null)
                {
                    DebugLogger.Log($"  Mullion {mullion.Id}: no suitable 3D view found — skipping ray cast");
                    return faceReferences;
                }

                // The filter limits hits to this mullion, so other elements in the view cannot
                // block or replace a hit.
                ReferenceIntersector intersector = new ReferenceIntersector(
                    new ElementIdSetFilter(new List<ElementId> { mullion.Id }),
                    FindReferenceTarget.Face, view3D);

                BoundingBoxXYZ bb = mullion.get_BoundingBox(null);
                if (bb == null)
                {
                    DebugLogger.Log($"  Mullion {mullion.Id}: bounding box is null — skipping ray cast");
                    return faceReferences;
                }

                XYZ mullionCenter = (bb.Min + bb.Max) / 2.0;

                // Cast rays along the line's geometry curve direction.
                Line modelLineCurve = modelLine.GeometryCurve as Line;
                XYZ  lineDirection  = modelLineCurve.Direction;

                XYZ[] rayDirections = new XYZ[] { lineDirection, -lineDirection };
                // The rays are moved to the height of the line's start point, so they strike the
                // mullion at the level where the line was drawn rather than at its mid-height.
                double lineZ        = modelLine.GeometryCurve.GetEndPoint(0).Z;

                DebugLogger.Log($"  Mullion {mullion.Id}: center={mullionCenter:F2}  lineZ={lineZ:F2}  3DView=\"{view3D.Name}\"");

                foreach (XYZ dir in rayDirections)
                {
                    // The origin is stepped 5 ft back against the ray direction so the ray starts
                    // outside the mullion. For example, centre (10,0,3) with dir (1,0,0) gives
                    // origin (5,0,3), and Z is then replaced by lineZ.
                    XYZ rayOrigin = mullionCenter - dir * 5.0;
                    XYZ adjusted  = new XYZ(rayOrigin.X, rayOrigin.Y, lineZ);

                    ReferenceWithContext rwc = intersector.FindNearest(adjusted, dir);

                    if (rwc?.GetReference() != null)
                    {
                        // Faces hit at an angle, such as side or end faces, are rejected here, so
                        // only the faces the line crosses head-on are kept.
                        bool isParallel = IsNormalParallel(doc, rwc.GetReference(), lineDirection);
                        DebugLogger.Log($"    ray dir={dir:F2}: HIT at {rwc.GetReference().GlobalPoint:F2}  normalParallel={isParallel}");

                        if (isParallel)
                        {
                            faceReferences.Add(rwc.GetReference());
                        }
                    }
                    else
                    {
                        DebugLogger.Log($"    ray dir={dir:F2}: no hit");
                    }
                }
            }

            return faceReferences;
        }

        /// <summary>
        /// Returns true if the reference face normal is perpendicular to the given line.
        /// </summary>
        public static bool IsReferencePerpendicularToLine(
            Reference reference, Line line, Document doc)
        {
            GeometryObject gObj = doc.GetElement(reference.ElementId)
                                     .GetGeometryObjectFromReference(reference);

            XYZ referenceNormal = null;

            Face face = gObj as Face;
            if (face != null)
            {
                BoundingBoxUV bboxUv = face.GetBoundingBox();
                // The normal is sampled at the centre of the face's UV box, or at (0,0) when the
                // box is null. On a curved face the result depends on that point.
                UV midPoint = bboxUv != null ? (bboxUv.Min + bboxUv.Max) / 2.0 : new UV(0, 0);
                referenceNormal = face.ComputeNormal(midPoint);
            }
            else
            {
                Edge edge = gObj as Edge;
                if (edge != null)
                {
                    // For an edge, its direction stands in for a normal. Curved edges and other
                    // geometry leave the normal null, so the method returns false.
                    Line refLine = edge.AsCurve() as Line;
                    if (refLine != null)
                        referenceNormal = refLine.Direction;
                }
            }

            if (referenceNormal == null)
                return false;

            XYZ lineDirection = line.Direction;

            // Perpendicular means the dot product is near zero
            return Math.Abs(referenceNormal.DotProduct(lineDirection)) < 1e-6;
        }

        /// <summary>
        /// Returns true if the face normal of a Reference is parallel (||) to the given
        /// normal vector.
        /// </summary>
        public static bool IsNormalParallel(Document doc, Reference r, XYZ normal)
        {
            BoundingBoxUV bboxUv;
            GeometryObject gObj    = doc.GetElement(r.ElementId).GetGeometryObjectFromReference(r);
            Face           face    = gObj as Face;
            XYZ            refNormal = null;

            if (face != null)
            {
                bboxUv = face.GetBoundingBox();
                UV uv    = bboxUv != null ? (bboxUv.Min + bboxUv.Max) / 2.0 : new UV(0, 0);
                refNormal = face.ComputeNormal(uv);
            }

            if (refNormal == null)
                return false;

            // Abs accepts normals pointing either way. For unit vectors, 0.99 allows roughly 8
            // degrees of misalignment.
            return Math.Abs(normal.DotProduct(refNormal)) > 0.99;
        }
public static List<Reference> GetPerpendicularReferences(ModelLine modelLine, Element element)
{
    Mullion          mullion    = element as Mullion;
    List<Reference>  faceReferences = new List<Reference>();

    // Get the line curve
    Curve lineCurve = modelLine.GeometryCurve;

    BoundingBoxXYZ bboxXYZ = mullion.get_BoundingBox(null);
    if (bboxXYZ == null)
        return faceReferences;

    // Filter out mullions that are too far from this line's X/Y range (±0.5 ft tolerance).
    double lineMinX = Math.Min(lineCurve.GetEndPoint(0).X, lineCurve.GetEndPoint(1).X) - 0.5;
    double lineMaxX = Math.Max(lineCurve.GetEndPoint(0).X, lineCurve.GetEndPoint(1).X) + 0.5;
    double lineMinY = Math.Min(lineCurve.GetEndPoint(0).Y, lineCurve.GetEndPoint(1).Y) - 0.5;
    double lineMaxY = Math.Max(lineCurve.GetEndPoint(0).Y, lineCurve.GetEndPoint(1).Y) + 0.5;

    // Comparisons are strict, so a box that only touches the widened range is rejected. For
    // example, a line spanning X 0..10 gives 10.5 as the max, and a mullion whose box starts at X
    // 10.5 is skipped.
    if (lineMaxX <= bboxXYZ.Min.X || lineMinX >= bboxXYZ.Max.X ||
        lineMaxY <= bboxXYZ.Min.Y || lineMinY >= bboxXYZ.Max.Y)
    {
        return faceReferences;
    }

    // This runs after the proximity filter, so the dialog appears only for mullions near the line.
    if (lineCurve is not Line)
    {
        TaskDialog.Show("Error", "The line is not a straight line.");
        return faceReferences;
    }

    Curve mullionCurve = mullion.LocationCurve;
    // A missing location curve throws an exception instead of returning an empty list like the
    // other rejections.
    if (mullionCurve == null)
        throw new ArgumentNullException(nameof(mullionCurve));

    if (mullionCurve is not Line)
    {
        return faceReferences;
    }

    faceReferences = GetMullionFaceReferences(element.Document, mullion, modelLine);
    return faceReferences;
}
}
}

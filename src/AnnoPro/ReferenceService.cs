using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace AnnoPro
{
    /// <summary>
    /// Helpers that turn model lines into references, order references along an axis and drop
    /// references that repeat by element, stable representation or location.
    /// </summary>
    public static class ReferenceService
    {
        /// <summary>
        /// Returns a reference only when the model line's curve is a straight Line; for any other
        /// curve it returns null. Any failure is rethrown with the original exception kept as the
        /// inner one.
        /// </summary>
        public static Reference GetReferenceFromModelLine(ModelLine modelLine)
        {
            if (modelLine == null)
            {
                throw new ArgumentNullException(nameof(modelLine));
            }
            Reference reference = null;
            try
            {
                if (modelLine.GeometryCurve is Line)
                {
                    reference = new Reference(modelLine);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get reference from model line: " + ex.Message, ex);
            }
            return reference;
        }
        /// <summary>
        /// The result holds the same references as refArray, reordered; refArray itself is left as
        /// it is.
        /// </summary>
        public static ReferenceArray OrderReferenceArray(Document doc,ReferenceArray refArray, int sortByCoordinate, XYZ startPoint)
        {
            List<Reference> tempRefArray = new List<Reference>();
            foreach (Reference reference in refArray)
            {
                tempRefArray.Add(reference);
            }
            // Sorts by the signed offset startPoint minus point on one axis, so points farther
            // along the positive axis from startPoint come first (smaller offset). References with
            // no edge or face point sort before all others, and two such references compare as
            // equal.
            tempRefArray.Sort((refA, refB) =>
            {
                // Points are recomputed on every comparison, so a list of n references does O(n
                // log n) geometry lookups.
                XYZ pointA = GetPointFromReference(doc, refA);
                XYZ pointB = GetPointFromReference(doc, refB);
                XYZ posA = pointA == null ? null : startPoint - pointA;
                XYZ posB = pointB == null ? null : startPoint - pointB;
                if (posA == null && posB == null)
                {
                    return 0;
                }
                else if (posA == null)
                {
                    return -1;
                }
                else if (posB == null)
                {
                    return 1;
                }

                // sortByCoordinate picks 0 = X, 1 = Y, 2 = Z; any other value leaves both
                // coordinates at 0, so every pair with points compares equal.
                double coordinateA = 0, coordinateB = 0;
                switch (sortByCoordinate)
                {
                    case 0:
                        coordinateA = posA.X;
                        coordinateB = posB.X;
                        break;
                    case 1:
                        coordinateA = posA.Y;
                        coordinateB = posB.Y;
                        break;
                    case 2:
                        coordinateA = posA.Z;
                        coordinateB = posB.Z;
                        break;
                }
                return coordinateA.CompareTo(coordinateB);
            });
            ReferenceArray sortedReferenceArray = new ReferenceArray();
            foreach (Reference reference in tempRefArray)
            {
                sortedReferenceArray.Append(reference);
            }
            return sortedReferenceArray;
        }
        /// <summary>
        /// Returns the edge midpoint at parameter 0.5 or the centre of the face's UV bounding box;
        /// any other geometry object gives null.
        /// </summary>
        private static XYZ GetPointFromReference(Document doc, Reference reference)
        {
            GeometryObject geoObject = doc.GetElement(reference).GetGeometryObjectFromReference(reference);
            XYZ point = null;
            if (geoObject is Edge edge)
            {
                point = edge.Evaluate(0.5); // Assume evaluating to the midpoint of the edge
            }
            else if (geoObject is Face face)
            {
                BoundingBoxUV bbox = face.GetBoundingBox();
                // Centre of the UV box, e.g. U from 0 to 4 and V from 2 to 6 gives (2, 4); on a
                // trimmed face this point need not lie inside the face.
                UV uv = new UV((bbox.Max.U + bbox.Min.U) / 2, (bbox.Max.V + bbox.Min.V) / 2);
                point = face.Evaluate(uv); // Evaluate to the center of the face
            }
            return point;
        }

    /// <summary>
    /// Removes duplicate references based on the actual element they reference.
    /// </summary>
    /// <param name="doc">The document containing the references</param>
    /// <param name="references">The list of references to filter</param>
    /// <returns>A list of unique references (one reference per unique element, or unique points for dimensions)</returns>
    public static List<Reference> RemoveDuplicateReferences(Document doc, IList<Reference> references)
    {
        // Null input gives null, not an empty list; null entries inside the list are skipped.
        if (references == null)
        {
            return null;
        }

        var uniqueReferences = new List<Reference>();
        var seenElementIds = new HashSet<ElementId>();
        var seenStableReps = new HashSet<string>(); // For non-element references or uncertain cases
        var seenPoints = new Dictionary<ElementId, HashSet<XYZ>>(); // For storing points by element

        foreach (var reference in references)
        {
            if (reference == null)
            {
                continue;
            }

            var elementId = reference.ElementId;
            // The stable representation is computed for every reference but is only used when
            // GlobalPoint is null.
            var stableRep = reference.ConvertToStableRepresentation(doc);

            // For references with a valid point (likely dimensions)
            if (reference.GlobalPoint != null)
            {
                // Convert XYZ to a comparable form
                var roundedPoint = new XYZ(
                    Math.Round(reference.GlobalPoint.X, 6),
                    Math.Round(reference.GlobalPoint.Y, 6),
                    Math.Round(reference.GlobalPoint.Z, 6)
                );

                // References that carry a point are kept once per element and rounded point, so
                // two references on one element at different points both stay, and references on
                // different elements at the same point both stay.
                if (!seenPoints.ContainsKey(elementId))
                {
                    seenPoints[elementId] = new HashSet<XYZ>(new XYZEqualityComparer());
                    seenPoints[elementId].Add(roundedPoint);
                    
                    // track it, and add to our results
                    seenElementIds.Add(elementId);
                    uniqueReferences.Add(reference);
                }
                else if (!seenPoints[elementId].Contains(roundedPoint))
                {
                    seenPoints[elementId].Add(roundedPoint);
                    uniqueReferences.Add(reference);
                }
            }
            // Regular element references
            else if (!seenStableReps.Contains(stableRep))
            {
                seenStableReps.Add(stableRep);
                uniqueReferences.Add(reference);
            }
        }

        return uniqueReferences;
    }

    /// <summary>
    /// Custom equality comparer for XYZ points
    /// </summary>
    private class XYZEqualityComparer : IEqualityComparer<XYZ>
    {
        private const double Tolerance = 1e-6; // Small tolerance for floating-point comparison

        public bool Equals(XYZ point1, XYZ point2)
        {
            if (point1 == null && point2 == null)
            {
                return true;
            }
            if (point1 == null || point2 == null)
            {
                return false;
            }

            return Math.Abs(point1.X - point2.X) < Tolerance &&
                   Math.Abs(point1.Y - point2.Y) < Tolerance &&
                   Math.Abs(point1.Z - point2.Z) < Tolerance;
        }

        public int GetHashCode(XYZ point)
        {
            if (point == null)
            {
                return 0;
            }

            // Round values to avoid floating point comparison issues
            double roundedX = Math.Round(point.X, 6);
            double roundedY = Math.Round(point.Y, 6);
            double roundedZ = Math.Round(point.Z, 6);

            // Simple hash calculation
            unchecked
            {
                int hash = 17;
                // Combines the three rounded coordinates with the usual 17/23 multiply-add;
                // unchecked lets the int overflow wrap instead of throwing.
                hash = hash * 23 + roundedX.GetHashCode();
                hash = hash * 23 + roundedY.GetHashCode();
                return hash * 23 + roundedZ.GetHashCode();
            }
        }
    }

        /// <summary>
        /// Removes references that share the same point location (GlobalPoint). Even if the points are in different parts of the program,
        /// it will remove them if they are at the same location.
        /// </summary>
        /// <param name="references">The reference array</param>
        /// <param name="doc">The document containing the elements</param>
        /// <param name="tolerance">Optional tolerance value for point comparison (default: 0.000001)</param>
        /// <returns>A reference array with unique references at the same point location</returns>
        public static ReferenceArray RemoveDuplicateReferencesAtSamePoint(ReferenceArray references, Document doc, double tolerance = 0.000001)
        {
            // Null or empty input gives a new empty array, never null. The first reference at each
            // location wins and later ones within tolerance are dropped, whatever their element.
            if (references == null || references.Size == 0)
            {
                return new ReferenceArray();
            }

            ReferenceArray uniqueReferences = new ReferenceArray();
            List<XYZ> uniquePoints = new List<XYZ>();

            foreach (Reference reference in references)
            {
                if (reference == null)
                {
                    continue;
                }

                XYZ pointToCompare = null;

                try
                {
                    pointToCompare = reference.GlobalPoint;

                    // When the reference has no GlobalPoint, the element's location stands in: its
                    // point, its curve midpoint (normalized 0.5), or else its bounding box centre.
                    if (pointToCompare == null)
                    {
                        Element element = doc.GetElement(reference);
                        
                        if (element != null)
                        {
                            // For Locationpoint, use the structural position
                            Location location = element.Location;
                            if (location is LocationPoint locationPoint)
                            {
                                pointToCompare = locationPoint.Point;
                            }
                            // For LocationCurve, use the midpoint
                            else if (location is LocationCurve locationCurve)
                            {
                                pointToCompare = locationCurve.Curve.Evaluate(0.5, true);
                            }
                            // For anything else with a location, try to get bounding box center as fallback
                            else
                            {
                                BoundingBoxXYZ bbox = element.get_BoundingBox(null);
                                if (bbox != null)
                                {
                                    // Bounding box centre, e.g. Min (0,0,0) and Max (10,4,2) gives
                                    // (5,2,1).
                                    pointToCompare = (bbox.Min + bbox.Max) * 0.5;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // If we can't get a point, skip this reference
                    continue;
                }

                // Skip if we couldn't determine a point
                if (pointToCompare == null)
                {
                    continue;
                }

                // Check if this point is unique (not the same as any points collected so far)
                bool isDuplicate = false;
                // Compares against every kept point, so the pass is quadratic in the number of
                // references.
                foreach (var existingPoint in uniquePoints)
                {
                    if (LogicService.IsPointsAlmostEqual(pointToCompare, existingPoint, tolerance))
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                {
                    uniquePoints.Add(pointToCompare);
                    uniqueReferences.Append(reference);
                }
            }

            return uniqueReferences;
        }
        /// <summary>
        /// Matches by stable representation, so two Reference objects that point at the same
        /// geometry count as the same. targetRef and the list must not be null.
        /// </summary>
        public static bool ContainsReference(Document doc, List<Reference> refArray, Reference targetRef)
    {
        string targetRepresentation = targetRef.ConvertToStableRepresentation(doc);
        foreach (var reference in refArray)
        {
            if (reference.ConvertToStableRepresentation(doc) == targetRepresentation)
            {
                return true;
            }
        }
        return false;
    }


}
}

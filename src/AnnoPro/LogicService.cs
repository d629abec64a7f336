using Autodesk.Revit.DB;

namespace AnnoPro;

public static class LogicService
{
    /// <summary>
    /// Compares two reference lists position by position, so the same references in another order
    /// count as different.
    /// </summary>
    public static bool AreListsEqual(List<Reference> referenceList1, List<Reference> referenceList2)
    {
        // Check if both lists are null
        if (referenceList1 == null && referenceList2 == null)
            return true;

        // Check if either list is null
        if (referenceList1 == null || referenceList2 == null)
            return false;

        // Check if the lists have the same number of elements
        if (referenceList1.Count != referenceList2.Count)
            return false;

        for (var i = 0; i < referenceList1.Count; i++)
        {
            var ref1 = referenceList1[i];
            var ref2 = referenceList2[i];

            // Check if references are null
            if (ref1 == null || ref2 == null)
            {
                // If one is null and other isn't, lists are not equal
                if (ref1 != ref2)
                    return false;
                continue;
            }

            // Check key properties of references
            if (ref1.ElementId != ref2.ElementId)
                return false;

            // Check GlobalPoint equality (a good representation of geometric position)
            if (ref1.GlobalPoint != null && ref2.GlobalPoint != null)
            {
                if (!ref1.GlobalPoint.IsAlmostEqualTo(ref2.GlobalPoint))
                    return false;
            }
            else if ((ref1.GlobalPoint == null) != (ref2.GlobalPoint == null))
            {
                return false;
            }

            // Also check linked element ID if applicable
            if (ref1.LinkedElementId != ref2.LinkedElementId)
                return false;
        }

        return true;
    }


    /// <summary>
    /// Strict comparison: points exactly the tolerance apart count as different.
    /// </summary>
    public static bool IsPointsAlmostEqual(XYZ point1, XYZ point2, double tolerance = 1e-6)
    {
        return point1.DistanceTo(point2) < tolerance;
    }
}

using Autodesk.Revit.DB;
using System.Linq;

namespace AnnoPro
{
    internal static class ViewUtils
    {
        /// <summary>
        /// Returns null when no usable 3D view exists, so callers must check before ray casting.
        /// </summary>
        public static View3D Find3DViewForRayCast(Document doc)
        {
            // Collect all 3D views in the document
            var views3DAll = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate && !v.IsSectionBoxActive)
                .ToList();

            if (views3DAll.Count == 0)
                return null;

            // Determine the active view's design option (InvalidElementId = no design option)
            ElementId activeDesignOption = GetDesignOptionId(doc.ActiveView);

            // Matching the design option makes rays hit the same option's elements that the user
            // sees in the active view.
            if (activeDesignOption != ElementId.InvalidElementId)
            {
                // Prefer a 3D view on the same design option as the active view
                var sameDesignView = views3DAll.FirstOrDefault(v =>
                    GetDesignOptionId(v) == activeDesignOption);
                if (sameDesignView != null)
                    return sameDesignView;

                // Fall back to a 3D view with no design option
                var mainModelView = views3DAll.FirstOrDefault(v =>
                    GetDesignOptionId(v) == ElementId.InvalidElementId);
                if (mainModelView != null)
                    return mainModelView;
            }

            // Active view has no design option (or no matching 3D view found),
            // fall back to the first 3D view
            return views3DAll[0];
        }

        private static ElementId GetDesignOptionId(View view)
        {
            // BuiltInParameter.VIEW_DESIGN_OPTION is the canonical parameter for
            // the design option of any View element (ViewPlan, View3D, etc.)
            var param = view?.get_Parameter(BuiltInParameter.VIEW_DESIGN_OPTION);
            if (param == null || !param.HasValue)
                return ElementId.InvalidElementId;
            return param.AsElementId() ?? ElementId.InvalidElementId;
        }
    }
}

using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


namespace AnnoPro
{
    internal class ViewService
    {
        /// <summary>
        /// Returns the level elevation, the view scale as a length and the level elevation raised
        /// by the configured Length, all in internal feet.
        /// </summary>
        public static (double SketchPlaneElevation, double ScaleInFeet, double BboxOffsetElevation) GetPlanSetup(Document doc, View activeView)
        {
            // Verify that the active view is a floor plan view
            if (activeView is not ViewPlan)
            {
                // Ceiling plans, area plans and other ViewPlan kinds also pass this check.
                throw new InvalidOperationException("Active view is not a floor plan.");
            }

            // Retrieve the level associated with the active plan view
            Level level = doc.GetElement(activeView.GenLevel.Id) as Level;
            if (level is null)
            {
                throw new InvalidOperationException("Could not retrieve the level from the view.");
            }

            // Get the elevation of the level
            double levelElevation = level.Elevation;

            // Convert the view's scale to feet
            double viewScale = GetViewScaleInFeet(doc, activeView);

            // Calculate bbOffsetElevation
            double bbOffsetElevation = levelElevation + AppConfig.AppConfig.Length;

            // Return the tuple
            return (levelElevation, viewScale, bbOffsetElevation);
        }



        public static View GetActiveView(UIDocument uidoc)
        {
            View activeView = uidoc.ActiveView;
            return activeView;
        }

        // Method to convert view scale to feet
        public static double GetViewScaleInFeet(Document doc, View activeView)
        {
            // Get the view scale (this is an integer, e.g., 100 for 1:100)
            int viewScale = activeView.Scale;

            // Get the unit type ID for length
            ForgeTypeId unitTypeId = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();

            // Check if the unit type is feet or inches
            if (unitTypeId == UnitTypeId.Feet || unitTypeId == UnitTypeId.Inches)
            {
                return viewScale;
            }

            // Otherwise treat the scale as centimeters and convert it to feet
            return UnitUtils.ConvertToInternalUnits(viewScale, UnitTypeId.Centimeters);
        }

        public static bool Is2DView(View view)
        {
            // Anything that is not a View3D counts as 2D, including sheets, schedules and drafting
            // views.
            return view is not View3D;
        }
    }
}

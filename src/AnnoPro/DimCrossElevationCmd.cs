using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AnnoPro
{
	[Transaction(TransactionMode.Manual)]
	public class DimCrossElevationCmd : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			// Opens the settings page at index 0 before showing the placeholder dialog.
			App.NavigateSettingsTo(0);
			TaskDialog.Show("Dim Across Elevation", "Not yet implemented.");
			// Reports success even though nothing was done.
			return Result.Succeeded;
		}
	}
}

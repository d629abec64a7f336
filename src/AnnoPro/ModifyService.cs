/*
 * Colors one model line red in the active view through a graphic override inside its own
 * transaction. An id that is not a ModelLine still commits, but with no change.
 */
using Autodesk.Revit.DB;

namespace AnnoPro;

internal class ModifyService
{
    public static void ChangeModelLineColorCommand(Document doc, ElementId modelLineId)
    {
        var activeView = doc.ActiveView;

        using (var transaction = new Transaction(doc, "Change Model Line Color"))
        {
            transaction.Start();

            if (doc.GetElement(modelLineId) is ModelLine modelLine)
            {
                var overrideSettings = new OverrideGraphicSettings();
                overrideSettings.SetProjectionLineColor(new Color(255, 0, 0)); // Set color to red
                activeView.SetElementOverrides(modelLine.Id, overrideSettings);
            }

            transaction.Commit();
        }
    }
}

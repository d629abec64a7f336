using AnnoPro;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AppConfig;

/// <summary>
/// Places an instance of the library entry's group type at a point the user picks.
/// </summary>
public class PlaceGroupHandler : IExternalEventHandler
{
    public string? GroupTypeUniqueId { get; set; }

    public void Execute(UIApplication app)
    {
        UIDocument? uidoc = app.ActiveUIDocument;
        Document? doc = uidoc?.Document;
        if (doc == null) return;
        if (doc.GetElement(GroupTypeUniqueId) is not GroupType groupType)
        {
            TaskDialog.Show("Group Library", "This group type is not in the active document.");
            return;
        }
        try
        {
            // PickPoint gives the view a work plane first when it has none.
            XYZ point = SelectionService.PickPoint(uidoc, doc);
            using (var t = new Transaction(doc, "Place Group"))
            {
                t.Start();
                doc.Create.PlaceGroup(point, groupType);
                t.Commit();
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
    }

    public string GetName() => "PlaceGroupHandler";
}

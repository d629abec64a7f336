/*
 * Tests the V/G filter toggle, floor-from-room with its offset box, and the group placement
 * handler. Each test builds a document from JSON that splices in the shared Plan fragment (two
 * levels and a plan of Level 2). It then reads the model journal, the created elements or the
 * dialogs. Ribbon controls are made on a fresh startup panel and stored in the static App fields,
 * because the commands read and change their state there.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>
/// Grouped with the other Settings tests because these tests write static AppConfig and App fields.
/// </summary>
[Collection("Settings")]
public class TogglesPanesTests
{
    /// <summary>
    /// A JSON fragment with no braces and with a trailing comma, so each test opens it with "{" and
    /// adds more keys before the closing brace.
    /// </summary>
    const string Plan = """
        "levels": [{"id":10,"name":"Level 1","elevation":0},{"id":11,"name":"Level 2","elevation":10}],
        "views": [{"id":200,"kind":"FloorPlan","name":"Level 2","level":11}],
        """;

    /// <summary>
    /// Returns the journal entries after the first `from`, so a later run can be checked apart from
    /// an earlier one.
    /// </summary>
    static List<string> Changes(Document doc, int from) => Model.Journal(doc).Skip(from).ToList();

    // A ribbon panel of a fresh session, for the controls OnStartup would make.
    static RibbonPanel Panel(string name)
    {
        var app = Host.Startup();
        app.CreateRibbonTab("AnnoPro");
        return app.CreateRibbonPanel("AnnoPro", name);
    }

    [Fact]
    public void VGFilter_HidesMatchingModelCategoriesThenShowsThem()
    {
        // Three categories contain the filter word: a top-level one, a subcategory of doors and a
        // subcategory of door tags. Only the first two are expected to change, so the door tag
        // subcategory must be left alone.
        var doc = TestSetup.Load("{" + Plan + """
            "categories": [{"name":"Clearance Zones"},{"parent":"OST_Doors","name":"Door clearance"},
                           {"parent":"OST_DoorTags","name":"Clearance"}]}
            """);
        // The filter starts inactive, so the first run hides the categories and sets it active,
        // and the second run shows them again.
        AppConfig.AppConfig.VGFilterString = "clearance";
        AppConfig.AppConfig.VGFilterIsActive = false;
        // The command relabels this button, so the button must be in App before the run; its text
        // flips between ON and OFF.
        App.VGFilterToggleButton = (PushButton)Panel("Helpers")
            .AddItem(new PushButtonData("FilterVGByName", "V/G Filter\n ON", "", typeof(FilterVGByNameCmd).FullName));

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.FilterVGByNameCmd"));
        var hidden = Changes(doc, 0);
        Assert.Equal(2, hidden.Count);
        Assert.Contains(hidden, l => l.EndsWith("category Clearance Zones hidden=true"));
        Assert.Contains(hidden, l => l.EndsWith("category Door clearance hidden=true"));
        Assert.True(AppConfig.AppConfig.VGFilterIsActive);
        Assert.Equal("V/G Filter\n OFF", App.VGFilterToggleButton.ItemText);

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.FilterVGByNameCmd"));
        // Skips the two hide entries so only the second run's changes remain.
        var shown = Changes(doc, 2);
        Assert.Equal(2, shown.Count);
        Assert.All(shown, l => Assert.EndsWith("hidden=false", l));
        Assert.False(AppConfig.AppConfig.VGFilterIsActive);
        Assert.Equal("V/G Filter\n ON", App.VGFilterToggleButton.ItemText);
    }

    // The Floor panel's slide-out as OnStartup makes it and LoadFloorTypes fills it.
    static Document FloorModel(string offset)
    {
        // A slab type 0.656 ft thick and an L-shaped room with six corners on Level 2.
        var doc = TestSetup.Load("{" + Plan + """
            "types": [{"id":101,"kind":"FloorType","name":"Slab 200","thickness":0.656}],
            "rooms": [{"id":50,"name":"Living","number":"101","level":11,
                       "boundary":[[[0,0],[20,0],[20,10],[10,10],[10,15],[0,15]]]}]}
            """);
        var panel = Panel("Floor");
        // The command reads the floor type and the offset from these static controls, so they are
        // created and filled here.
        App.FloorTypeComboBox = (Autodesk.Revit.UI.ComboBox)panel.AddItem(new ComboBoxData("FloorTypeSelector"));
        App.FloorHeightTextBox = (Autodesk.Revit.UI.TextBox)panel.AddItem(new TextBoxData("FloorHeightOffset"));
        var type = doc.GetElement(new ElementId(101L));
        // The combo member is keyed by the floor type's UniqueId.
        App.FloorTypeComboBox.AddItem(new ComboBoxMemberData(type.UniqueId, type.Name));
        App.FloorHeightTextBox.Value = offset;
        return doc;
    }

    [Fact]
    public void FloorFromRoom_FollowsRoomOutlineOnItsLevelRaisedByOffset()
    {
        var doc = FloorModel("15");
        Picks.Elements.Enqueue(new List<long> { 50 });
        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.FloorFromRoomCmd"));

        var floor = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>());
        Assert.Equal(101L, floor.GetTypeId().Value);
        Assert.Equal(11L, floor.LevelId.Value);
        // 15 cm is 15 / 30.48 = 0.4921 ft, which shows the offset text is read as centimetres and
        // stored in feet.
        Assert.Equal(0.4921, floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 4); // 15 cm
        // The first journal entry is the floor creation, and its outline keeps the room boundary's
        // six corners in order.
        Assert.EndsWith("outline=(0, 0) (20, 0) (20, 10) (10, 10) (10, 15) (0, 15)", Model.Journal(doc)[0]);
    }

    [Fact]
    public void FloorFromRoom_RefusesAnOffsetThatIsNotANumber()
    {
        var doc = FloorModel("15cm");
        Dialogs.Shown.Clear();
        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.FloorFromRoomCmd"));
        // An empty journal shows the offset was refused before any floor was made.
        Assert.Empty(Model.Journal(doc));
        Assert.Equal("Floor From Room: The offset must be a number (cm).", Assert.Single(Dialogs.Shown));
    }

    [Fact]
    public void PlaceGroupHandler_PlacesTheEntrysGroupAtThePickedPoint()
    {
        var doc = TestSetup.Load("{" + Plan + """
            "types": [{"id":100,"kind":"WallType","name":"Basic 200","wallKind":"Basic","function":"Interior","width":0.656},
                      {"id":106,"kind":"GroupType","name":"Group 1"}],
            "walls": [{"id":1,"type":100,"start":[0,0],"end":[10,0],"level":11,"height":10}],
            "groups": [{"id":95,"type":106,"point":[0,0,10],"members":[1]}]}
            """);
        // The handler gets the group type by UniqueId and asks for a point, which is queued on the
        // next line.
        var handler = new AppConfig.PlaceGroupHandler { GroupTypeUniqueId = doc.GetElement(new ElementId(106L)).UniqueId };
        Picks.Points.Enqueue(new XYZ(30, 20, 10));

        handler.Execute(Host.Open(doc));

        // Group 95 already exists, so the placed group is the only other one.
        var placed = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>(), g => g.Id.Value != 95);
        Assert.Equal(106L, placed.GetTypeId().Value);
        Assert.True(((LocationPoint)placed.Location).Point.IsAlmostEqualTo(new XYZ(30, 20, 10)));
        var wall = (Wall)doc.GetElement(Assert.Single(placed.GetMemberIds()));
        // The existing group at (0,0,10) holds a wall from (0,0) to (10,0). Placing at (30,20,10)
        // shifts the copy by (30,20,0), so the new wall ends at (40,20,10).
        Assert.True(((LocationCurve)wall.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(40, 20, 10)));
    }
}

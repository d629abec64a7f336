/*
 * Runs three add-in features against one small model: saving a group to the shared group library,
 * packing plan views onto a sheet, and placing three configured furniture types in a room.
 * Commands run through TestSetup.Run, with their element picks queued in Picks.Elements and their
 * messages collected in Dialogs.Shown. The class shares the Settings collection with the settings
 * tests, so xUnit does not run the two in parallel while both touch AppConfig and the group
 * library files.
 */
using AppConfig;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;
using Cfg = AppConfig.AppConfig;

namespace AnnoPro.Tests;

/// <summary>Save Group (its library part), Place Views (its packing) and Room Families (by its button).</summary>
[Collection("Settings")]
public class GroupsSheetsRoomsTests
{
    /// <summary>
    /// Views A, B and C are 100 ft wide and 80, 60 and 60 ft deep, and sheet 300 is 2.5 by 1.95 ft.
    /// Room 50 is a 20 by 12 rectangle with an extra vertex at (10,0), while room 51 is L-shaped.
    /// Door 20 stands at (3,0) on room 50's bottom edge.
    /// </summary>
    const string Model = """
    {"path":"C:/P/House.rvt","levels":[{"id":10,"name":"L1","elevation":0}],
     "types":[{"id":100,"kind":"WallType","name":"W","width":0.5},{"id":106,"kind":"GroupType","name":"Group 1"},
              {"id":104,"kind":"FamilySymbol","category":"OST_Doors","name":"D","width":3,"height":7},
              {"id":101,"kind":"FamilySymbol","category":"OST_Furniture","name":"Bed"},
              {"id":102,"kind":"FamilySymbol","category":"OST_Furniture","name":"Desk"},
              {"id":103,"kind":"FamilySymbol","category":"OST_Furniture","name":"Wardrobe","active":false}],
     "views":[{"id":200,"kind":"FloorPlan","name":"A","level":10,"min":[0,0,0],"max":[100,80,0]},
              {"id":201,"kind":"FloorPlan","name":"B","level":10,"min":[0,0,0],"max":[100,60,0]},
              {"id":202,"kind":"FloorPlan","name":"C","level":10,"min":[0,0,0],"max":[100,60,0]},
              {"id":300,"kind":"DrawingSheet","name":"Plans","number":"A101","min":[0,0],"max":[2.5,1.95]}],
     "walls":[{"id":1,"type":100,"start":[30,0],"end":[40,0],"level":10,"height":10},
              {"id":2,"type":100,"start":[30,5],"end":[40,5],"level":10,"height":10}],
     "instances":[{"id":20,"type":104,"point":[3,0],"level":10}],
     "groups":[{"id":95,"type":106,"point":[35,2.5,0],"members":[1,2]}],
     "rooms":[{"id":50,"name":"Bedroom","number":"1","level":10,"boundary":[[[0,0],[10,0],[20,0],[20,12],[0,12]]]},
              {"id":51,"name":"Hall","number":"2","level":10,"boundary":[[[0,0],[20,0],[20,12],[10,12],[10,20],[0,20]]]}],
     "activeView":200}
    """;

    [Fact]
    public void SaveGroup_WritesTheThumbnailAndAddsThenUpdatesOneEntry()
    {
        var doc = TestSetup.Load(Model);
        var group = (Group)doc.GetElement(new ElementId(95));
        string uid = group.GroupType.UniqueId;

        // Saving the same group twice under two names must leave one entry, keyed by the group
        // type's UniqueId and carrying the second name.
        SaveGroupCmd.SaveToLibrary(doc, group, "Bath");
        SaveGroupCmd.SaveToLibrary(doc, group, "Bathroom");
        GroupLibrary.Load();

        var entry = Assert.Single(GroupLibrary.Entries, e => e.GroupTypeUniqueId == uid);
        Assert.Equal(("Bathroom", "C:/P/House.rvt"), (entry.Name, entry.DocumentPath));
        Assert.Equal(Path.Combine(GroupLibrary.LibraryDir, uid + ".png"), entry.ThumbnailPath);
        Assert.True(File.Exists(entry.ThumbnailPath));
        // The crop to the group is undone.
        Assert.Equal(100, doc.ActiveView.CropBox.Max.X);
        // Removes the entry so the shared library file does not carry it into other tests.
        GroupLibrary.Remove(uid);
    }

    [Fact]
    public void SaveGroup_LeavesALibraryFileThatCouldNotBeRead()
    {
        var doc = TestSetup.Load(Model);
        Directory.CreateDirectory(GroupLibrary.LibraryDir);
        // The library file is cut off mid-entry, so Load cannot read it; the save must then throw
        // IOException and leave the bytes untouched instead of writing over them.
        File.WriteAllText(GroupLibrary.JsonPath, "[{\"Name\":\"Kitchen\",");
        try
        {
            GroupLibrary.Load();
            Assert.Throws<IOException>(() => SaveGroupCmd.SaveToLibrary(doc, (Group)doc.GetElement(new ElementId(95)), "Bath"));
            Assert.Equal("[{\"Name\":\"Kitchen\",", File.ReadAllText(GroupLibrary.JsonPath));
        }
        finally { File.Delete(GroupLibrary.JsonPath); GroupLibrary.Load(); }
    }

    [Fact]
    public void SaveGroup_RefusesAViewThatIsNotAPlan()
    {
        var doc = TestSetup.Load(Model);
        Host.Open(doc).ActiveUIDocument.ActiveView = (View)doc.GetElement(new ElementId(300));
        // The group pick is queued for the command, and the queue is cleared afterwards in case
        // the pick is left over for a later command.
        Picks.Elements.Enqueue(new[] { 95L });
        Dialogs.Shown.Clear();

        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.SaveGroupCmd"));
        Assert.Equal("Save Group: Active view must be a plan view.", Dialogs.Shown.Last());
        Picks.Elements.Clear();
    }

    /// <summary>
    /// Left to right, A (1.0 by 0.8) sits at the top left with centre (0.5, 1.95 - 0.4 = 1.55). B
    /// follows after gap G, at x = 1.0 + G + 0.5 and y = 1.95 - 0.3 = 1.65. C would end at 3.0 +
    /// 2G, past 2.5, so it wraps to x = 0.5 under the 0.8 row, at y = 1.95 - 0.8 - G - 0.3 = 0.85 -
    /// G. Right to left mirrors x: 2.0, 1.0 - G, 2.0.
    /// </summary>
    [Theory]
    [InlineData(false, new[] { 0.5, 1.55, 1.5 + G, 1.65, 0.5, 0.85 - G })]
    [InlineData(true, new[] { 2.0, 1.55, 1.0 - G, 1.65, 2.0, 0.85 - G })]
    public void PlaceViews_PacksRowsFromTheTopAndWrapsAtTheSheetsEdge(bool rightToLeft, double[] centres)
    {
        var doc = TestSetup.Load(Model);
        var ids = new[] { 200L, 201, 202 }.Select(i => new ElementId(i)).ToList();

        var vps = PlaceViewsOnSheetCmd.Place(doc, new ElementId(300), ids, rightToLeft);

        // Views 1.0 x 0.8, 1.0 x 0.6 and 1.0 x 0.6 on paper: two fit across 2.5, the third wraps
        // below the row's tallest.
        Assert.Equal(centres.Select(c => Math.Round(c, 9)), vps.SelectMany(v => new[] { v.GetBoxCenter().X, v.GetBoxCenter().Y }).Select(c => Math.Round(c, 9)));
        // Viewports come back in the same order as the view ids given.
        Assert.Equal(ids, vps.Select(v => v.ViewId));
    }
    /// <summary>
    /// 10 mm in feet, the gap left between packed views.
    /// </summary>
    const double G = 10 / 304.8;

    /// <summary>
    /// Points the three room-family settings at Bed, Desk and Wardrobe, queues the room pick and
    /// then the door pick, and restores the previous settings even if the command throws.
    /// </summary>
    static Result RunRoomFamilies(Document doc, long room)
    {
        var saved = (Cfg.RoomFamily1UniqueId, Cfg.RoomFamily2UniqueId, Cfg.RoomFamily3UniqueId);
        (Cfg.RoomFamily1UniqueId, Cfg.RoomFamily2UniqueId, Cfg.RoomFamily3UniqueId) =
            (doc.GetElement(new ElementId(101)).UniqueId, doc.GetElement(new ElementId(102)).UniqueId, doc.GetElement(new ElementId(103)).UniqueId);
        Picks.Elements.Enqueue(new[] { room });
        Picks.Elements.Enqueue(new[] { 20L });
        try { return TestSetup.Run(doc, "AnnoPro.PlaceRoomFamiliesCmd"); }
        finally { (Cfg.RoomFamily1UniqueId, Cfg.RoomFamily2UniqueId, Cfg.RoomFamily3UniqueId) = saved; }
    }

    /// <summary>
    /// Every family instance except door 20, which leaves only what the command placed.
    /// </summary>
    static List<FamilyInstance> Furniture(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
        .Cast<FamilyInstance>().Where(f => f.Id.Value != 20).ToList();

    [Fact]
    public void RoomFamilies_PlacesTheTypesAtTheCornersFarthestFromTheDoorFacingIn()
    {
        var doc = TestSetup.Load(Model);

        Assert.Equal(Result.Succeeded, RunRoomFamilies(doc, 50));

        // The door is at (3,0): (20,12) is farthest, then (20,0), then (0,12). The split bottom edge is one side.
        var placed = Furniture(doc).Select(f => (f.Symbol.Name, P((LocationPoint)f.Location), f.HandOrientation, f.FacingOrientation))
            .Select(t => $"{t.Name} {t.Item2} hand {P(t.HandOrientation)} facing {P(t.FacingOrientation)}");
        Assert.Equal(new[] { "Bed 20,12 hand -1,0 facing 0,-1", "Desk 20,0 hand 0,1 facing -1,0", "Wardrobe 0,12 hand 0,-1 facing 1,0" }, placed);
    }

    static string P(LocationPoint l) => P(l.Point);
    /// <summary>
    /// Adding 0 turns a rounded -0 into 0, so the strings never show "-0".
    /// </summary>
    static string P(XYZ p) => $"{Math.Round(p.X, 9) + 0},{Math.Round(p.Y, 9) + 0}";

    [Fact]
    public void RoomFamilies_RefusesARoomThatIsNotRectangular()
    {
        var doc = TestSetup.Load(Model);
        Dialogs.Shown.Clear();

        // Room 51's boundary has six corners, an L shape, so the command cancels before placing
        // anything.
        Assert.Equal(Result.Cancelled, RunRoomFamilies(doc, 51));

        Assert.Empty(Furniture(doc));
        Assert.Equal("Room Families: The room must be rectangular.", Dialogs.Shown.Last());
    }
}

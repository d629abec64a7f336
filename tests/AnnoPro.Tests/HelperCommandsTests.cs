/*
 * Runs each Helpers command by class name on a small model built from shared JSON pieces, queuing
 * any element picks first. It then checks which elements survive and what the command changed.
 * Head supplies three levels 10 ft apart and three plans, one of which hides wall 4, and Types
 * supplies a wall, a floor and a dimension type. Has and Dims read the document back after the
 * command, and refusals show up as Cancelled plus a message in Dialogs.Shown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>
/// The Helpers panel's commands (Merge Dims, Delete Dims, Halftone Below, Clean Imports, Purge Bounds,
/// Purge Groups, Join Geometry) by their buttons, each on a tiny model of its own.
/// </summary>
public class HelperCommandsTests
{
    /// <summary>
    /// Head ends in a comma and Types has no brackets, so each model is built by concatenating "{",
    /// Head, a types array wrapping Types, and the remaining JSON.
    /// </summary>
    const string Head = """
        "levels": [{"id":10,"name":"Level 1","elevation":0},{"id":11,"name":"Level 2","elevation":10},{"id":12,"name":"Level 3","elevation":20}],
        "views": [{"id":200,"kind":"FloorPlan","name":"Level 1","level":10},{"id":201,"kind":"FloorPlan","name":"Level 1 Copy","level":10,"hidden":[4]},
                  {"id":202,"kind":"FloorPlan","name":"Level 3","level":12}],
        """;
    const string Types = """
        {"id":100,"kind":"WallType","name":"Basic 200","width":0.656},{"id":101,"kind":"FloorType","name":"Slab","thickness":0.656},
        {"id":102,"kind":"DimensionType","name":"Linear 2.5"}
        """;

    // Walls 1-3 run north at x = 0, 10, 20 (exterior faces 0.328 west of that); 4 and 5 run east at y = 30, 40.
    // Dims 97 (y=-5: 1|2) and 98 (y=-8: 2|3) are parallel; 99 measures 4|5 across them; 94 is in another view.
    const string DimsModel = "{" + Head + "\"types\": [" + Types + "]," + """
        "walls": [{"id":1,"type":100,"start":[0,0],"end":[0,20],"level":10},{"id":2,"type":100,"start":[10,0],"end":[10,20],"level":10},
                  {"id":3,"type":100,"start":[20,0],"end":[20,20],"level":10},{"id":4,"type":100,"start":[0,30],"end":[20,30],"level":10},
                  {"id":5,"type":100,"start":[0,40],"end":[20,40],"level":10}],
        "dimensions": [{"id":97,"view":200,"type":102,"line":[[0,-5],[10,-5]],"refs":[[1,"exterior"],[2,"exterior"]]},
                       {"id":98,"view":200,"type":102,"line":[[10,-8],[20,-8]],"refs":[[2,"exterior"],[3,"exterior"]]},
                       {"id":99,"view":200,"type":102,"line":[[25,30],[25,40]],"refs":[[4,"exterior"],[5,"exterior"]]},
                       {"id":94,"view":201,"type":102,"line":[[0,-5],[10,-5]],"refs":[[1,"exterior"],[2,"exterior"]]}],
        "activeView": 200}
        """;

    /// <summary>
    /// Each array is one pick, queued in the order the command asks for them.
    /// </summary>
    static Result Run(Document doc, string cls, params long[][] picks)
    {
        foreach (var p in picks) Picks.Elements.Enqueue(p);
        return TestSetup.Run(doc, "AnnoPro." + cls);
    }

    static bool Has(Document doc, long id) => doc.GetElement(new ElementId(id)) != null;

    /// <summary>
    /// Ordered by id, so id lists compare in a fixed order.
    /// </summary>
    static List<Dimension> Dims(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().OrderBy(d => d.Id.Value).ToList();

    [Fact]
    public void MergeDims_ReplacesParallelStringsByOneOnTheFirstsLine()
    {
        var doc = TestSetup.Load(DimsModel);

        Assert.Equal(Result.Succeeded, Run(doc, "DimJoinCmd", new long[] { 97, 98 }));

        Assert.False(Has(doc, 97) || Has(doc, 98));
        // The merged string is the only dimension whose id is above the model's highest, 99.
        var merged = Dims(doc).Single(d => d.Id.Value > 99);
        Assert.Equal(new[] { 1L, 2, 3 }, merged.References.Cast<Reference>().Select(r => r.ElementId.Value));
        // Each segment spans 10 ft between exterior faces, which is 3048 mm. Both faces sit 0.328
        // ft west of their wall lines, so the offset cancels out.
        Assert.Equal(new[] { "3048", "3048" }, merged.Segments.Cast<DimensionSegment>().Select(s => s.ValueString));
        // The merged string lies on the first picked string's line at y = -5, not on 98's at y =
        // -8.
        Assert.Equal(-5, ((Line)merged.Curve).Origin.Y, 6);
    }

    [Fact]
    public void MergeDims_TwoStringsOverTheSameReferences_LeaveOneString()
    {
        // 94 moved into the active view: a second string over 1|2, on 97's line.
        var doc = TestSetup.Load(DimsModel.Replace("\"view\":201", "\"view\":200"));

        Assert.Equal(Result.Succeeded, Run(doc, "DimJoinCmd", new long[] { 97, 94 }));

        // Two strings over the same walls 1 and 2 must not repeat their references, so a single
        // 3048 segment remains.
        var merged = Assert.Single(Dims(doc), d => d.Id.Value > 99);
        Assert.Equal(new[] { 1L, 2 }, merged.References.Cast<Reference>().Select(r => r.ElementId.Value));
        Assert.Equal("3048", merged.ValueString);
    }

    [Fact]
    public void MergeDims_RefusesStringsThatAreNotParallel()
    {
        var doc = TestSetup.Load(DimsModel);

        // 97 runs along x and 99 along y, so the command cancels and all four dimensions stay.
        Assert.Equal(Result.Cancelled, Run(doc, "DimJoinCmd", new long[] { 97, 99 }));

        Assert.Equal(new[] { 94L, 97, 98, 99 }, Dims(doc).Select(d => d.Id.Value));
        Assert.Contains(Dialogs.Shown, s => s.StartsWith("Merge Dims:") && s.Contains("not parallel"));
    }

    [Fact]
    public void DeleteDims_DeletesTheDimensionsOfTheActiveViewOnly()
    {
        var doc = TestSetup.Load(DimsModel);

        Assert.Equal(Result.Succeeded, Run(doc, "DeleteDimsCmd"));

        // Only 94, which lives in view 201, survives, and the walls the dimensions measured are
        // not deleted.
        Assert.Equal(new[] { 94L }, Dims(doc).Select(d => d.Id.Value));
        Assert.True(Enumerable.Range(1, 5).All(id => Has(doc, id)));
    }

    [Fact]
    public void HalftoneBelow_HalftonesOtherLevels_AndHidesPatternsOfFloorsTwoLevelsDown()
    {
        // Plan of Level 3 (cut at 24 ft). Wall 1 stands on Level 3, wall 2 on Level 2 reaches the cut,
        // wall 3 on Level 1 is not seen. The floors are raised to the cut so that the plan shows them.
        var doc = TestSetup.Load("{" + Head + "\"types\": [" + Types + "]," + """
            "walls": [{"id":1,"type":100,"start":[0,0],"end":[10,0],"level":12},{"id":2,"type":100,"start":[0,5],"end":[10,5],"level":11,"height":15},
                      {"id":3,"type":100,"start":[0,9],"end":[10,9],"level":10}],
            "floors": [{"id":40,"type":101,"level":11,"offset":14.2,"outline":[[0,0],[10,0],[10,10],[0,10]]},
                       {"id":41,"type":101,"level":10,"offset":24.2,"outline":[[0,0],[10,0],[10,10],[0,10]]}],
            "activeView": 202}
            """);

        // Level 2 is at 10 ft, so 15 ft tall wall 2 reaches 25 ft, above the 24 ft cut. Floor 40
        // sits at 10 + 14.2 = 24.2 ft and floor 41 at 0 + 24.2 = 24.2 ft.
        Assert.Equal(Result.Succeeded, Run(doc, "HalftoneNonLevelCmd"));

        var view = (View)doc.GetElement(new ElementId(202));
        OverrideGraphicSettings O(long id) => view.GetElementOverrides(new ElementId(id));
        Assert.False(O(1).Halftone || O(3).Halftone);
        // Elements from lower levels are halftoned. Floor 40, one level down, keeps its patterns,
        // while floor 41, two levels down, has all four pattern flags turned off.
        Assert.True(O(2).Halftone && O(40).Halftone && O(41).Halftone);
        Assert.True(O(40).IsSurfaceForegroundPatternVisible && O(40).IsCutBackgroundPatternVisible);
        Assert.False(O(41).IsSurfaceForegroundPatternVisible || O(41).IsSurfaceBackgroundPatternVisible
                     || O(41).IsCutForegroundPatternVisible || O(41).IsCutBackgroundPatternVisible);
    }

    [Fact]
    public void CleanImports_RemovesUnusedImportTypesAndCategories_KeepsUsedOnes()
    {
        // plan.dwg is imported in view 200; old.dwg has no import left.
        var doc = TestSetup.Load("{" + Head + """
            "types": [{"id":108,"kind":"CADLinkType","name":"plan.dwg"},{"id":109,"kind":"CADLinkType","name":"old.dwg"}],
            "imports": [{"id":90,"type":108,"view":200}]}
            """);

        // Type 108 is still used by import 90, so it stays along with its category. Type 109 has
        // no import, so both the type and its old.dwg category go.
        Assert.Equal(Result.Succeeded, Run(doc, "DeepCleanImports"));

        Assert.True(Has(doc, 108) && Has(doc, 90));
        Assert.False(Has(doc, 109));
        var names = doc.Settings.Categories.Cast<Category>().Select(c => c.Name).ToList();
        Assert.Contains("plan.dwg", names);
        Assert.DoesNotContain("old.dwg", names);
    }

    [Fact]
    public void PurgeBounds_DeletesRepeatedBoundaryLinesOfTheViewPerCategory()
    {
        // 51 repeats 50 reversed; 53 repeats 52; 52 and 54 share 50's geometry in other categories;
        // 56 repeats 55 in another view.
        var doc = TestSetup.Load("{" + Head + """
            "lines": [{"id":50,"kind":"RoomSeparation","view":200,"start":[0,0],"end":[10,0]},
                      {"id":51,"kind":"RoomSeparation","view":200,"start":[10,0],"end":[0,0]},
                      {"id":52,"kind":"AreaBoundary","view":200,"start":[0,0],"end":[10,0]},
                      {"id":53,"kind":"AreaBoundary","view":200,"start":[0,0],"end":[10,0]},
                      {"id":54,"kind":"Detail","view":200,"start":[0,0],"end":[10,0]},
                      {"id":55,"kind":"RoomSeparation","view":200,"start":[0,5],"end":[10,5]},
                      {"id":56,"kind":"RoomSeparation","view":201,"start":[0,5],"end":[10,5]}],
            "activeView": 200}
            """);

        Assert.Equal(Result.Succeeded, Run(doc, "OverkillBoundariesCmd"));

        // Duplicates are matched per category and only within the active view, ignoring direction:
        // 51 reverses 50 and goes, and 53 goes as a copy of 52. 52 and 54 stay because their
        // categories differ from 50's, and 56 stays because it lies in view 201.
        Assert.Equal(new[] { 50L, 52, 54, 55, 56 }, new long[] { 50, 51, 52, 53, 54, 55, 56 }.Where(id => Has(doc, id)));
    }

    [Fact]
    public void PurgeGroups_KeepsOneGroupPerTypeAndPoint()
    {
        // 91 repeats 90; 92 stands elsewhere, 93 is another type at the same point.
        var doc = TestSetup.Load("{" + Head + "\"types\": [" + Types + """
            ,{"id":106,"kind":"GroupType","name":"Group 1"},{"id":107,"kind":"GroupType","name":"Group 2"}],
            "walls": [{"id":1,"type":100,"start":[0,0],"end":[10,0],"level":10},{"id":2,"type":100,"start":[0,0],"end":[10,0],"level":10},
                      {"id":3,"type":100,"start":[20,0],"end":[30,0],"level":10},{"id":4,"type":100,"start":[0,5],"end":[10,5],"level":10}],
            "groups": [{"id":90,"type":106,"point":[5,0,0],"members":[1]},{"id":91,"type":106,"point":[5,0,0],"members":[2]},
                       {"id":92,"type":106,"point":[25,0,0],"members":[3]},{"id":93,"type":107,"point":[5,0,0],"members":[4]}]}
            """);

        Assert.Equal(Result.Succeeded, Run(doc, "CleanDuplicateGroupsCmd"));

        // 90 and 91 share type 106 and point (5,0,0), so 90 is kept and 91 goes. 92 stands
        // elsewhere and 93 has another type.
        Assert.Equal(new[] { 90L, 92, 93 }, new long[] { 90, 91, 92, 93 }.Where(id => Has(doc, id)));
    }

    [Fact]
    public void JoinGeometry_JoinsTheWallsOfTheViewThatMeet()
    {
        // 1 and 2 meet at a corner, 3 stands apart; 4 meets 1 but is hidden in the view.
        var doc = TestSetup.Load("{" + Head + "\"types\": [" + Types + "]," + """
            "walls": [{"id":1,"type":100,"start":[0,0],"end":[10,0],"level":10},{"id":2,"type":100,"start":[10,0],"end":[10,10],"level":10},
                      {"id":3,"type":100,"start":[30,0],"end":[40,0],"level":10},{"id":4,"type":100,"start":[0,0],"end":[0,10],"level":10}],
            "activeView": 201}
            """);

        // Walls 1 and 2 share the point (10,0). View 201 hides wall 4, so although it meets wall 1
        // at (0,0), that pair is left unjoined.
        Assert.Equal(Result.Succeeded, Run(doc, "JoinWallsCmd"));

        bool Joined(long a, long b) => JoinGeometryUtils.AreElementsJoined(doc, doc.GetElement(new ElementId(a)), doc.GetElement(new ElementId(b)));
        Assert.True(Joined(1, 2));
        Assert.False(Joined(1, 3) || Joined(2, 3) || Joined(1, 4));
    }
}

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;
using Config = AppConfig.AppConfig;

namespace AnnoPro.Tests;

/// <summary>
/// Dim Region, Dim Outer Walls, Spot Plan and Tag Railing by their buttons and in the batch run, on
/// data/batch-house.json: a 30 x 20 ft box of 1 ft exterior walls (1 south with a 3 ft door at
/// x=10 and a 4 ft window at x=20), a 0.5 ft interior wall at x=15, a floor, a hall and a 2 x 2 ft
/// store room, a railing along y=-3 from x=5 to 25, Level 1 at 10 ft, two plans and an elevation.
/// </summary>
[Collection("Settings")]
public class BatchCommandsTests
{
    static Document Model()
    {
        Config.UseScopeBoxMode = false;
        Config.SpotAbsoluteTypeUniqueId = "uid-104";
        Config.WindowTagTypeUniqueId = "uid-107";
        Config.RailingTagTypeUniqueId = "uid-109";
        Config.RailingSpotTypeUniqueId = "uid-104";
        return TestSetup.LoadFile("batch-house.json");
    }

    static List<T> Of<T>(Document doc, long viewId) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
            .Where(e => e.OwnerViewId.Value == viewId).OrderBy(e => e.Id.Value).ToList();

    static string Values(Dimension d) => d.NumberOfSegments == 0 ? d.ValueString
        : string.Join(",", d.Segments.Cast<DimensionSegment>().Select(s => s.ValueString));

    [Fact]
    public void DimRegion_DimensionsTheWallsInThePickedRegion()
    {
        var doc = Model();
        Picks.Elements.Enqueue(new List<long> { 1, 2, 3, 4 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimBoundCmd"));

        // Across the south and north walls, then across the west, interior and east walls.
        var dims = Of<Dimension>(doc, 200).Where(d => d.Id.Value > 98).Select(Values).OrderBy(v => v);
        Assert.Equal(new[] { "305,4343,152,4343,305", "305,5791,305" }, dims);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }

    [Fact]
    public void DimRegion_ScopeBoxMode_GridFollowsTheBoxRotation()
    {
        // Two parallel walls 10 ft apart, turned 30 degrees with the scope box.
        var doc = TestSetup.Load("""
            {"levels":[{"id":10,"name":"L1","elevation":0}],
             "types":[{"id":100,"kind":"WallType","name":"W","wallKind":"Basic","function":"Exterior","width":1},
                      {"id":102,"kind":"DimensionType","name":"D"}],
             "views":[{"id":200,"kind":"FloorPlan","name":"L1","level":10,"scale":100}],
             "walls":[{"id":1,"type":100,"start":[-6.160254,-9.330127],"end":[11.160254,0.669873],"level":10,"height":10},
                      {"id":2,"type":100,"start":[6.160254,9.330127],"end":[-11.160254,-0.669873],"level":10,"height":10}],
             "scopeBoxes":[{"id":70,"name":"SB","min":[-15,-15,0],"max":[15,15,30],"rotation":30}],
             "defaults":{"LinearDimensionType":102},"activeView":200}
            """);
        Config.UseScopeBoxMode = true;
        Config.SelectedScopeBoxUniqueId = "uid-70";
        try
        {
            Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimBoundCmd"));
        }
        finally { Config.UseScopeBoxMode = false; Config.SelectedScopeBoxUniqueId = ""; }

        Assert.Equal("305,2743,305", Values(Assert.Single(Of<Dimension>(doc, 200))));
    }

    [Fact]
    public void DimOuterWalls_OpeningsAndWholeWallOutsideTheFace_AndTagsTheWindow()
    {
        var doc = Model();
        Picks.Elements.Enqueue(new List<long> { 1 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimOuterWalls"));

        // Corner to corner (-0.5 .. 30.5) with the door 8.5..11.5 and the window 18..22 between.
        var dims = Of<Dimension>(doc, 200).Where(d => d.Id.Value > 98).ToList();
        Assert.Equal(new[] { "2743,914,1981,1219,2591", "9449" }, dims.Select(Values));
        Assert.Equal(-0.5 - Config.Dim1Offset, ((Line)dims[0].Curve).Origin.Y, 6);
        Assert.Equal(-0.5 - Config.Dim2Offset, ((Line)dims[1].Curve).Origin.Y, 6);
        var tag = Assert.Single(Of<IndependentTag>(doc, 200));
        Assert.Equal(21, tag.GetTaggedLocalElementIds().Single().Value);
        Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(20, -0.5 - Config.TagOffset, 13.9)));
    }

    [Fact]
    public void DimOuterWalls_InScopeBox_SplitFacadeGetsAnOverallString()
    {
        // The 30 x 20 ft box with its south wall split at x=15.
        var doc = TestSetup.Load("""
            {"levels":[{"id":10,"name":"L1","elevation":0}],
             "types":[{"id":100,"kind":"WallType","name":"W","wallKind":"Basic","function":"Exterior","width":1},
                      {"id":102,"kind":"DimensionType","name":"D"}],
             "views":[{"id":200,"kind":"FloorPlan","name":"L1","level":10,"scale":100}],
             "walls":[{"id":1,"type":100,"start":[30,0],"end":[15,0],"level":10,"height":10},
                      {"id":2,"type":100,"start":[15,0],"end":[0,0],"level":10,"height":10},
                      {"id":3,"type":100,"start":[0,0],"end":[0,20],"level":10,"height":10},
                      {"id":4,"type":100,"start":[0,20],"end":[30,20],"level":10,"height":10},
                      {"id":5,"type":100,"start":[30,20],"end":[30,0],"level":10,"height":10}],
             "scopeBoxes":[{"id":70,"name":"SB","min":[-5,-5,0],"max":[35,25,30],"rotation":0}],
             "defaults":{"LinearDimensionType":102},"activeView":200}
            """);

        DimOuterWalls.RunScopeBoxOnView(doc, (ViewPlan)doc.ActiveView, doc.GetElement(new ElementId(70)));

        // Each half runs from the corner to the split (15.5 ft), the facade corner to corner (31).
        var dims = Of<Dimension>(doc, 200);
        Assert.Equal(new[] { "4724", "4724", "6401", "6401", "9449", "9449" }, dims.Select(Values).OrderBy(v => v));
        Assert.Contains(dims, d => Values(d) == "9449" && Math.Abs(((Line)d.Curve).Origin.Y + 0.5 + Config.Dim3Offset) < 1e-6);
    }

    [Fact]
    public void DimOuterWalls_InScopeBox_WallLeavingTheBoxEndsAsWhenPicked()
    {
        // The 30 x 20 ft box with a scope box around its west part: the south wall leaves the box
        // and meets the east wall outside it.
        const string json = """
            {"levels":[{"id":10,"name":"L1","elevation":0}],
             "types":[{"id":100,"kind":"WallType","name":"W","wallKind":"Basic","function":"Exterior","width":1},
                      {"id":102,"kind":"DimensionType","name":"D"}],
             "views":[{"id":200,"kind":"FloorPlan","name":"L1","level":10,"scale":100}],
             "walls":[{"id":1,"type":100,"start":[30,0],"end":[0,0],"level":10,"height":10},
                      {"id":3,"type":100,"start":[0,0],"end":[0,20],"level":10,"height":10},
                      {"id":4,"type":100,"start":[0,20],"end":[30,20],"level":10,"height":10},
                      {"id":5,"type":100,"start":[30,20],"end":[30,0],"level":10,"height":10}],
             "scopeBoxes":[{"id":70,"name":"SB","min":[-5,-5,0],"max":[20,25,30],"rotation":0}],
             "defaults":{"LinearDimensionType":102},"activeView":200}
            """;
        static IEnumerable<string> South(Document d) =>
            Of<Dimension>(d, 200).Where(x => ((Line)x.Curve).Origin.Y < 0).Select(Values);
        Config.UseScopeBoxMode = false;
        var picked = TestSetup.Load(json);
        Picks.Elements.Enqueue(new List<long> { 1 });
        Assert.Equal(Result.Succeeded, TestSetup.Run(picked, "AnnoPro.DimOuterWalls"));

        var boxed = TestSetup.Load(json);
        DimOuterWalls.RunScopeBoxOnView(boxed, (ViewPlan)boxed.ActiveView, boxed.GetElement(new ElementId(70)));

        // Corner to corner: -0.5 .. 30.5.
        Assert.Equal(new[] { "9449" }, South(boxed));
        Assert.Equal(South(picked), South(boxed));
    }

    [Fact]
    public void SpotPlan_SpotsTheFloorTopInPickedRoomsOfAtLeastMinArea()
    {
        var doc = Model();
        Picks.Elements.Enqueue(new List<long> { 50, 51 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.SpotPlanCmd"));

        // The 4 sq ft store is below MinRoomArea (9): only the hall gets a spot, at floor level.
        var spot = Assert.Single(Of<SpotDimension>(doc, 200));
        Assert.Equal(104, spot.GetTypeId().Value);
        Assert.Equal(10, spot.Origin.Z, 6);
        Assert.Contains("Spot Plan: 1 spot elevation placed.", Dialogs.Shown);
    }

    [Fact]
    public void TagRailing_TagAndSpotAtPathMidpoint()
    {
        var doc = Model();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.TagRailingCmd"));

        var tag = Assert.Single(Of<IndependentTag>(doc, 200));
        Assert.Equal(109, tag.GetTypeId().Value);
        Assert.True(new XYZ(15, -3, 0).IsAlmostEqualTo(new XYZ(tag.TagHeadPosition.X, tag.TagHeadPosition.Y, 0)));
        var spot = Assert.Single(Of<SpotDimension>(doc, 200));
        Assert.Equal(doc.GetElement(new ElementId(60)).get_BoundingBox(null).Max.Z, spot.Origin.Z, 6);
    }

    [Fact]
    public void Batch_RunsEveryCommandPerPlanView_DeletingOnlyDimsOfTheActiveType()
    {
        var doc = Model();
        string status = null;
        var handler = new global::AppConfig.BatchAnnotateHandler
        {
            ScopeBoxId = new ElementId(70),
            RunDimBound = true, RunDimOuterWalls = true, RunSpotPlan = true, RunTagRailing = true,
            DeleteExistingDims = true,
            ViewIds = new List<ElementId> { new(200), new(201), new(202) },
            StatusCallback = s => status = s
        };

        handler.Execute(Host.Open(doc));

        // The elevation is counted in the total but not processed.
        Assert.Equal("Done – 2 of 3 view(s) processed.", status);
        Assert.Null(doc.GetElement(new ElementId(97)));
        Assert.NotNull(doc.GetElement(new ElementId(98)));
        foreach (long view in new long[] { 200, 201 })
        {
            // Dim Region 2 strings, Dim Outer Walls 2 on the south wall and 1 on each other wall.
            Assert.Equal(7, Of<Dimension>(doc, view).Count(d => d.Id.Value > 98 && d is not SpotDimension));
            Assert.Equal(2, Of<SpotDimension>(doc, view).Count); // hall floor, railing
            Assert.Equal(new long[] { 21, 60 }, Of<IndependentTag>(doc, view)
                .Select(t => t.GetTaggedLocalElementIds().Single().Value).OrderBy(v => v));
        }
        Assert.Empty(Of<Dimension>(doc, 202));
    }

    [Fact]
    public void SetDimTypeHandler_MakesTheChosenTypeTheDefault()
    {
        var doc = Model();
        var handler = new global::AppConfig.SetDimTypeHandler { SelectedType = (DimensionType)doc.GetElement(new ElementId(103)) };

        handler.Execute(Host.Open(doc));

        Assert.Equal(103, doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType).Value);
    }

    [Fact]
    public void CancelledPick_CancelsWithoutChanges()
    {
        var doc = Model();

        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.DimBoundCmd"));
        Assert.Empty(RevitStandIn.Model.Journal(doc));
    }
}

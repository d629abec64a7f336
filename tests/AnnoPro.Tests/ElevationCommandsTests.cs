using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;
using Config = AppConfig.AppConfig;

namespace AnnoPro.Tests;

/// <summary>
/// Dim Elevation, Dim Across Elev, Dim Levels, Spot Across Elev and Property Lines by their buttons
/// in the South elevation (view plane y=-40) of data/elev.json: levels at 0, 10 and 20; a 1 ft
/// south wall 0..10 with a 3 x 7 ft door at x=10 and a 4 x 4 ft window at x=22 (sill 3); west and
/// east walls at x=0 (22 ft high) and x=30 (20 ft); a curtain wall 10..20 above the south wall
/// with 0.2 ft mullions at x=10 and 20; a 1 ft slab at Level 2; a north wall at y=20 with a window
/// at x=5, hidden behind the front layer; a scope box -5..35 x -5..25; a property line
/// x=-8 / y=30 / x=38 that the view plane crosses at x=-8 and x=38.
/// </summary>
[Collection("Settings")]
public class ElevationCommandsTests
{
    static Document Model()
    {
        Config.SpotProjectTypeUniqueId = "uid-103";
        Config.SelectedScopeBoxUniqueId = "";
        Config.DimMullions = true;
        return TestSetup.LoadFile("elev.json");
    }

    static List<T> Of<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc, new ElementId(201)).OfClass(typeof(T)).Cast<T>().ToList();

    static string Values(Dimension d) => d.NumberOfSegments == 0 ? d.ValueString
        : string.Join(",", d.Segments.Cast<DimensionSegment>().Select(s => s.ValueString));

    [Fact]
    public void DimElevation_OneStringPerColumn()
    {
        var doc = Model();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimElevCmd"));

        // West wall 22 ft, east wall 20 ft, door 0..7, window 3..7, and the middle column of the
        // south wall, slab and curtain wall: 0, 9, 10, 20 (the coincident faces at 10 dropped).
        var dims = Of<Dimension>(doc).Select(d => (X: Math.Round(d.Origin.X, 6), V: Values(d))).OrderBy(d => d.X);
        Assert.Equal(new[] { (0.0, "6706"), (10.0, "2134"), (15.0, "2743,305,3048"), (22.0, "1219"), (30.0, "6096") }, dims);
        Assert.All(Of<Dimension>(doc), d => Assert.Equal(-40, d.Origin.Y, 6));
    }

    [Fact]
    public void DimAcrossElev_WallsAndMullionsAcrossTheScopeBox_AtItsBottom()
    {
        var doc = Model();
        Picks.Elements.Enqueue(new List<long> { 70 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimCrossElevationCmd"));

        // West wall -0.5..0.5, mullions 9.9..10.1 and 19.9..20.1, east wall 29.5..30.5; the south
        // wall runs across the view and the curtain wall is left to its mullions.
        var dim = Assert.Single(Of<Dimension>(doc));
        Assert.Equal("305,2865,61,2987,61,2865,305", Values(dim));
        Assert.True(new XYZ(15, -40, 0).IsAlmostEqualTo(dim.Origin));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }

    [Fact]
    public void DimAcrossElev_OneWallMetByTwoGuideLines_GetsItsThickness()
    {
        // A 0.5 ft partition seen end-on, in the box with the 8 ft wall it meets across the view.
        var doc = TestSetup.Load("""
            {"levels":[{"id":10,"name":"L1","elevation":0}],
             "types":[{"id":100,"kind":"WallType","name":"W","width":1},{"id":101,"kind":"WallType","name":"P","width":0.5},
                      {"id":102,"kind":"DimensionType","name":"D"}],
             "views":[{"id":201,"kind":"Elevation","name":"South","origin":[0,-40,0],"right":[1,0,0],"up":[0,0,1],"min":[-20,-5,-60],"max":[20,30,0]}],
             "walls":[{"id":1,"type":100,"start":[10,5],"end":[-10,5],"level":10,"height":8},
                      {"id":2,"type":101,"start":[0,0],"end":[0,10],"level":10,"height":10}],
             "scopeBoxes":[{"id":70,"name":"SB","min":[-2,-2,0],"max":[2,12,12]}],
             "defaults":{"LinearDimensionType":102},"activeView":201}
            """);
        Config.SelectedScopeBoxUniqueId = "";
        Picks.Elements.Enqueue(new List<long> { 70 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimCrossElevationCmd"));

        Assert.Equal("152", Values(Assert.Single(Of<Dimension>(doc))));
    }

    [Fact]
    public void DimLevels_OneStringBetweenTheLevels_AtTheCropEdge()
    {
        var doc = Model();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimLevelsCmd"));

        var dim = Assert.Single(Of<Dimension>(doc));
        Assert.Equal("3048,3048", Values(dim));
        Assert.True(new XYZ(-10, -40, 10).IsAlmostEqualTo(dim.Origin));
    }

    [Fact]
    public void SpotAcrossElev_SpotsByTheSpotElevRules_InTheProjectType()
    {
        var doc = Model();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.SpotAcrossElevCmd"));

        // Slab top; door bottom and head; window sill and head; the west wall's top, the only
        // wall end that no other element starts or ends at.
        var spots = Of<SpotDimension>(doc);
        Assert.Equal(new double[] { 0, 3, 7, 7, 10, 22 }, spots.Select(s => Math.Round(s.Origin.Z, 6)).OrderBy(z => z));
        Assert.All(spots, s => Assert.Equal(103, s.GetTypeId().Value));
        Assert.Contains("Spot Across Elevation: 6 spot elevations placed on 7 elements.", Dialogs.Shown);
    }

    [Fact]
    public void PropertyLines_VerticalLineWhereTheViewPlaneCrossesEachSegment()
    {
        var doc = Model();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.PropertyLineElevCmd"));

        var ends = Of<DetailLine>(doc).Select(l => (l.GeometryCurve.GetEndPoint(0), l.GeometryCurve.GetEndPoint(1)))
            .OrderBy(e => e.Item1.X).ToList();
        Assert.Equal(2, ends.Count);
        Assert.True(new XYZ(-8, -40, 0).IsAlmostEqualTo(ends[0].Item1) && new XYZ(-8, -40, 20).IsAlmostEqualTo(ends[0].Item2));
        Assert.True(new XYZ(38, -40, 0).IsAlmostEqualTo(ends[1].Item1) && new XYZ(38, -40, 20).IsAlmostEqualTo(ends[1].Item2));
    }

    [Fact]
    public void InAPlanView_EachRefusesWithADialog()
    {
        foreach (var (cls, title) in new[]
        {
            ("DimElevCmd", "Dim Elevation"), ("DimCrossElevationCmd", "Dim Across Elevation"), ("DimLevelsCmd", "Dim Levels"),
            ("SpotAcrossElevCmd", "Spot Across Elevation"), ("PropertyLineElevCmd", "Property Lines"),
        })
        {
            var doc = Model();
            Host.Open(doc).ActiveUIDocument.ActiveView = (View)doc.GetElement(new ElementId(200));
            Dialogs.Shown.Clear();

            Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro." + cls));
            Assert.Equal(new[] { title + ": Active view must be an elevation or section." }, Dialogs.Shown);
            Assert.Empty(RevitStandIn.Model.Journal(doc));
        }
    }
}

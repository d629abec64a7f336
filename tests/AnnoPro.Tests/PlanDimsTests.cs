using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>
/// Dim Across Plan and Dim Perimeter by their buttons on a 10 x 8 ft room of 0.656 ft (200 mm)
/// walls (west x=0, east x=10, south y=0, north y=8), a curtain wall at x=20 with a 0.2 x 0.4 ft
/// mullion at y=4, and a wall at x=30 outside the room.
/// </summary>
public class PlanDimsTests
{
    static Document Model() => TestSetup.Load("""
        {"levels":[{"id":10,"name":"L1","elevation":0}],
         "types":[{"id":100,"kind":"WallType","name":"W","wallKind":"Basic","function":"Exterior","width":0.656},
                  {"id":101,"kind":"WallType","name":"CW","wallKind":"Curtain","function":"Exterior","width":0.25},
                  {"id":102,"kind":"DimensionType","name":"D"}],
         "views":[{"id":200,"kind":"FloorPlan","name":"L1","level":10,"scale":100},{"id":201,"kind":"ThreeD","name":"{3D}"}],
         "walls":[{"id":1,"type":100,"start":[0,0],"end":[0,8],"level":10,"height":10},
                  {"id":2,"type":100,"start":[10,0],"end":[10,8],"level":10,"height":10},
                  {"id":3,"type":100,"start":[0,0],"end":[10,0],"level":10,"height":10},
                  {"id":4,"type":100,"start":[10,8],"end":[0,8],"level":10,"height":10},
                  {"id":5,"type":101,"start":[20,0],"end":[20,8],"level":10,"height":10},
                  {"id":6,"type":100,"start":[30,0],"end":[30,8],"level":10,"height":10}],
         "mullions":[{"id":30,"host":5,"point":[20,4],"size":[0.2,0.4],"level":10,"height":10}],
         "rooms":[{"id":50,"name":"Room","number":"1","level":10,"boundary":[[[0.328,0.328],[9.672,0.328],[9.672,7.672],[0.328,7.672]]]}],
         "defaults":{"LinearDimensionType":102},"activeView":200}
        """);

    static List<string> Strings(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Select(d => string.Join(",", d.Segments.Cast<DimensionSegment>().Select(s => s.ValueString)))
            .OrderBy(v => v).ToList();

    [Fact]
    public void DimAcrossPlan_SnapsToHorizontalAndMeasuresTheWallsAndMullionItCrosses()
    {
        var doc = Model();
        // Dominantly horizontal: the line runs along y=4 (the first point's), through the mullion.
        Picks.Points.Enqueue(new XYZ(-2, 4, 0));
        Picks.Points.Enqueue(new XYZ(25, 4.5, 0));

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimAcrossPlanCmd"));

        Assert.Equal(new[] { "200,2848,200,2887,122" }, Strings(doc));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }

    [Fact]
    public void DimPerimeter_DimensionsTheWallsAroundThePickedRoom()
    {
        var doc = Model();
        Picks.Elements.Enqueue(new List<long> { 50 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.DimAroundCmd"));

        // Across the south and north walls, and across the west and east walls; not beyond.
        Assert.Equal(new[] { "200,2238,200", "200,2848,200" }, Strings(doc));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }

    [Fact]
    public void CancelledPicks_LeaveNothingInTheModel()
    {
        var doc = Model();
        Picks.Elements.Clear();
        Picks.Points.Clear();
        Picks.Points.Enqueue(new XYZ(-2, 4, 0)); // the second point is cancelled

        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.DimAcrossPlanCmd"));
        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.DimAroundCmd"));

        Assert.Empty(Strings(doc));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }
}

/*
 * Runs the spot elevation command on a small two-level model loaded from JSON and checks which
 * spot elevations it places, at what heights and with which type. Each test loads a fresh
 * document, sets the static AppConfig options and queues the picks before the command runs. The
 * last dialog text is the command's report of its count or of a refusal.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>
/// Shares the Settings collection with other tests that write the static AppConfig fields, so xUnit
/// runs them one at a time rather than in parallel.
/// </summary>
[Collection("Settings")]
public class SpotElevTests
{
    // An elevation looking north at a two-storey front wall (1 below 3) with a door, and a back
    // wall 15 ft behind with its own door.
    const string Model = """
    {"levels":[{"id":10,"name":"L1","elevation":0},{"id":11,"name":"L2","elevation":10}],
     "types":[{"id":100,"kind":"WallType","name":"Ext","function":"Exterior","width":0.5},
              {"id":101,"kind":"FamilySymbol","category":"OST_Doors","name":"D","width":3,"height":7,"depth":0.5,"namedRefs":true},
              {"id":102,"kind":"SpotDimensionType","name":"Spot"}],
     "views":[{"id":200,"kind":"FloorPlan","name":"Plan","level":10},
              {"id":201,"kind":"Elevation","name":"South","origin":[0,-10,0],"right":[1,0,0],"up":[0,0,1],"min":[-5,-5,-40],"max":[40,30,0]}],
     "walls":[{"id":1,"type":100,"start":[0,0],"end":[20,0],"level":10,"height":10},
              {"id":2,"type":100,"start":[0,15],"end":[20,15],"level":10,"height":10},
              {"id":3,"type":100,"start":[0,0],"end":[20,0],"level":11,"height":10}],
     "instances":[{"id":4,"type":101,"point":[5,0],"host":1,"level":10,"sill":0.5},
                  {"id":5,"type":101,"point":[5,15],"host":2,"level":10,"sill":0.5}],
     "activeView":201}
    """;

    [Fact]
    public void PlacesTopAndBottomSpotsOnTheFrontLayerOnly()
    {
        var doc = TestSetup.Load(Model);
        AppConfig.AppConfig.UseScopeBoxMode = false;
        // The spot type is handed over by UniqueId, and the type check below expects it to come
        // back as element 102.
        AppConfig.AppConfig.SpotProjectTypeUniqueId = doc.GetElement(new ElementId(102)).UniqueId;
        // All five elements are picked, including the back wall and its door, so the command
        // itself must leave out whatever is behind the front layer.
        Picks.Elements.Enqueue(new long[] { 1, 2, 3, 4, 5 });
        Dialogs.Shown.Clear();

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.SpotElevCmd"));

        // Heights traced: wall 1 spans 0 to 10 and wall 3 spans 10 to 20 on L2, so their shared
        // edge at 10 gets no spot. The door, with sill 0.5 and height 7, spans 0.5 to 7.5.
        var spots = new FilteredElementCollector(doc).OfClass(typeof(SpotDimension)).Cast<SpotDimension>().ToList();
        // Wall 1: bottom only (wall 3 starts at its top); wall 3: top only; the door: top and
        // bottom. The back wall and its door are behind the front layer.
        Assert.Equal(new[] { 0.0, 0.5, 7.5, 20.0 }, spots.Select(s => Math.Round(s.Origin.Z, 6)).OrderBy(z => z));
        Assert.All(spots, s => Assert.Equal(new ElementId(102), s.GetTypeId()));
        // The three elements are walls 1 and 3 and door 4.
        Assert.Equal("Spot Elevation: 4 spot elevations placed on 3 elements.", Dialogs.Shown.Last());
    }

    [Fact]
    public void ADoorPickedWithoutItsWallGetsItsSpots()
    {
        var doc = TestSetup.Load(Model);
        AppConfig.AppConfig.UseScopeBoxMode = false;
        AppConfig.AppConfig.SpotProjectTypeUniqueId = doc.GetElement(new ElementId(102)).UniqueId;
        // Only the door is picked, and its host wall is not selected; it still gets 0.5 and 7.5
        // from its sill plus its height.
        Picks.Elements.Enqueue(new long[] { 4 });

        Assert.Equal(Result.Succeeded, TestSetup.Run(doc, "AnnoPro.SpotElevCmd"));

        var spots = new FilteredElementCollector(doc).OfClass(typeof(SpotDimension)).Cast<SpotDimension>();
        Assert.Equal(new[] { 0.5, 7.5 }, spots.Select(s => Math.Round(s.Origin.Z, 6)).OrderBy(z => z));
    }

    [Fact]
    public void RefusesAPlanView()
    {
        var doc = TestSetup.Load(Model);
        // Makes the floor plan the active view, which the command must refuse with Cancelled.
        Host.Open(doc).ActiveUIDocument.ActiveView = (View)doc.GetElement(new ElementId(200));
        Dialogs.Shown.Clear();
        Assert.Equal(Result.Cancelled, TestSetup.Run(doc, "AnnoPro.SpotElevCmd"));
        Assert.Equal("Spot Elevation: Active view must be an elevation or section.", Dialogs.Shown.Last());
    }
}

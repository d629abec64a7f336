/*
 * Checks OuterWallsService.TraceExteriorBoundary on seven exterior-type walls. Six form a closed
 * 30 by 20 loop whose bottom and top are each split in two at x = 10, and wall 7 crosses the
 * inside along x = 10. The tracer must return exactly the six loop walls; their ids are sorted
 * before comparing, so order does not matter.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>The rules that Area Boundary rests on.</summary>
public class OuterWallsTests
{
    [Fact]
    public void TraceExteriorBoundaryKeepsTheOuterLoopAndDropsAnInteriorWall()
    {
        // A 30 x 20 outline whose bottom and top are split where an interior wall meets them.
        var doc = TestSetup.Load("""
        {"levels":[{"id":10,"name":"L1","elevation":0}],
         "types":[{"id":100,"kind":"WallType","name":"Ext","function":"Exterior","width":0.5}],
         "views":[{"id":200,"kind":"AreaPlan","name":"Area","level":10}],
         "walls":[{"id":1,"type":100,"start":[0,0],"end":[10,0],"level":10},
                  {"id":2,"type":100,"start":[10,0],"end":[30,0],"level":10},
                  {"id":3,"type":100,"start":[30,0],"end":[30,20],"level":10},
                  {"id":4,"type":100,"start":[30,20],"end":[10,20],"level":10},
                  {"id":5,"type":100,"start":[10,20],"end":[0,20],"level":10},
                  {"id":6,"type":100,"start":[0,20],"end":[0,0],"level":10},
                  {"id":7,"type":100,"start":[10,0],"end":[10,20],"level":10}]}
        """);
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();

        var outer = OuterWallsService.TraceExteriorBoundary(walls);

        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, outer.Select(w => w.Id.Value).OrderBy(v => v));
    }
}

/*
 * Drives each chat tool through RevitToolHandler the way the chat's event handler does: a tool
 * name and a JSON input go in, Execute runs against the loaded model, and the reply arrives as a
 * JSON string through both OnCompleted and ToolResult. The model is written in feet, Revit's
 * internal unit, with mm as the project unit, so the assertions check the tools' conversions to
 * metres, millimetres and square feet. Failures are expected as an object with an error string,
 * not as exceptions.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>The AI chat's tools, run as the chat's ExternalEvent runs them, on a small model.</summary>
public class ChatToolsTests
{
    /// <summary>
    /// Lengths are in feet: Level 2's elevation of 10 ft is 3.048 m, the type width of 0.656... ft
    /// is 200 mm, and wall 1 runs 32.808... ft, which is 10 m. Level 2 is listed before Level 1,
    /// and the selection holds one wall and one room.
    /// </summary>
    const string Model = """
    {"unit":"mm","path":"C:/Projects/Tools.rvt",
     "project":{"name":"Tower","number":"P-7","address":"1 Main St","buildingName":"A","author":"Studio"},
     "levels":[{"id":11,"name":"Level 2","elevation":10},{"id":10,"name":"Level 1","elevation":0}],
     "types":[{"id":100,"kind":"WallType","name":"Basic 200","function":"Exterior","width":0.65616797900262469}],
     "views":[{"id":200,"kind":"FloorPlan","name":"Level 1","level":10,"scale":50}],
     "walls":[{"id":1,"type":100,"start":[0,0],"end":[32.808398950131235,0],"level":10,"height":10},
              {"id":2,"type":100,"start":[0,0],"end":[0,10],"level":10,"height":10}],
     "rooms":[{"id":50,"name":"Office","number":"101","level":10,"boundary":[[[0,0],[10,0],[10,10],[0,10]]]}],
     "activeView":200,"selection":[1,50]}
    """;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test works on its own freshly loaded
    /// document and writes made in one test never reach another.
    /// </summary>
    readonly Document _doc = TestSetup.Load(Model);

    /// <summary>
    /// Runs one tool and returns its parsed reply. The assertion checks that the string passed to
    /// OnCompleted is the same one left in ToolResult, so both ways of reading the result agree.
    /// </summary>
    JsonElement Call(string tool, string input = "{}")
    {
        var handler = new RevitToolHandler { ToolName = tool, ToolInput = JsonDocument.Parse(input).RootElement };
        string result = null;
        handler.OnCompleted = r => result = r;
        handler.Execute(Host.Open(_doc));
        Assert.Equal(handler.ToolResult, result);
        return JsonDocument.Parse(result).RootElement;
    }

    [Fact]
    public void ReadToolsReportTheModel()
    {
        // Index 0 is Level 1 although the model lists Level 2 first, so levels come back in
        // elevation order.
        var levels = Call("get_levels");
        Assert.Equal(2, levels.GetProperty("count").GetInt32());
        Assert.Equal("Level 1", levels.GetProperty("levels")[0].GetProperty("name").GetString());
        Assert.Equal(3.048, levels.GetProperty("levels")[1].GetProperty("elevation_meters").GetDouble());

        var view = Call("get_active_view_info");
        Assert.Equal("FloorPlan", view.GetProperty("type").GetString());
        Assert.Equal("Level 1", view.GetProperty("level").GetString());
        Assert.Equal(50, view.GetProperty("scale").GetInt32());

        var selected = Call("get_selected_elements");
        Assert.Equal(2, selected.GetProperty("count").GetInt32());
        // Elements come back in selection order: id 1 is the wall, reported by its type name, and
        // id 50 is the room.
        Assert.Equal("Basic 200", selected.GetProperty("elements")[0].GetProperty("type").GetString());
        Assert.Equal("Rooms", selected.GetProperty("elements")[1].GetProperty("category").GetString());

        // The lower-case "walls" still finds the Walls category, while an unknown name yields an
        // error object instead.
        var walls = Call("get_elements_by_category", """{"category":"walls"}""");
        Assert.Equal(2, walls.GetProperty("count").GetInt32());
        Assert.Equal("Level 1", walls.GetProperty("elements")[0].GetProperty("level").GetString());
        Assert.Equal("Category 'Nothing' not found.", Call("get_elements_by_category", """{"category":"Nothing"}""").GetProperty("error").GetString());

        var info = Call("get_project_info");
        Assert.Equal("Tower", info.GetProperty("name").GetString());
        Assert.Equal("Studio", info.GetProperty("organization").GetString());
        Assert.Equal("C:/Projects/Tools.rvt", info.GetProperty("file_path").GetString());

        // 200 mm is the type width 0.656... ft times 304.8, and 10 m is wall 1's 32.808... ft
        // times 0.3048.
        var wallInfo = Call("get_walls_info").GetProperty("walls")[0];
        Assert.Equal(200.0, wallInfo.GetProperty("width_mm").GetDouble());
        Assert.Equal(10.0, wallInfo.GetProperty("length_meters").GetDouble());

        var room = Call("get_rooms_info").GetProperty("rooms")[0];
        Assert.Equal("Office", room.GetProperty("name").GetString());
        Assert.Equal("101", room.GetProperty("number").GetString());
        // The room boundary is 10 by 10 ft, so its area is 100 square feet.
        Assert.Equal(100.0, room.GetProperty("area_sq_ft").GetDouble());

        var parameters = Call("get_element_parameters", """{"element_id":1}""");
        Assert.Contains(parameters.GetProperty("parameters").EnumerateArray(), p => p.GetProperty("name").GetString() == "Category");
        Assert.Equal("Element 999 not found.", Call("get_element_parameters", """{"element_id":999}""").GetProperty("error").GetString());
    }

    [Fact]
    public void SetParameterValueWritesOnlyWritableParameters()
    {
        // The value is read back from the document itself, not only from the reply, so the write
        // really happened.
        var ok = Call("set_parameter_value", """{"element_id":1,"parameter_name":"Comments","value":"checked"}""");
        Assert.True(ok.GetProperty("success").GetBoolean());
        Assert.Equal("checked", _doc.GetElement(new ElementId(1)).LookupParameter("Comments").AsString());

        Assert.Equal("Parameter 'Category' is read-only.",
            Call("set_parameter_value", """{"element_id":1,"parameter_name":"Category","value":"x"}""").GetProperty("error").GetString());
        Assert.Equal("Parameter 'Nope' not found on element 1.",
            Call("set_parameter_value", """{"element_id":1,"parameter_name":"Nope","value":"x"}""").GetProperty("error").GetString());
        // A decimal point is read as one on a machine whose culture writes a decimal comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The previous culture is restored in finally, so a failing call cannot leave de-DE set
        // for the tests that follow.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.True(Call("set_parameter_value", """{"element_id":1,"parameter_name":"Base Offset","value":"0.5"}""").TryGetProperty("success", out _)); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal(0.5, _doc.GetElement(new ElementId(1)).LookupParameter("Base Offset").AsDouble());
        // A missing property in the input becomes an error object, not an exception.
        Assert.True(Call("set_parameter_value", """{"element_id":1}""").TryGetProperty("error", out _));
    }

    [Fact]
    public void DeleteElementsAndUnknownTool()
    {
        // Id 999 does not exist and is skipped without failing the call, so only wall 2 is counted
        // and deleted and wall 1 stays.
        var deleted = Call("delete_elements", """{"element_ids":[2,999]}""");
        Assert.Equal(1, deleted.GetProperty("deleted_count").GetInt32());
        Assert.Null(_doc.GetElement(new ElementId(2)));
        Assert.NotNull(_doc.GetElement(new ElementId(1)));
        Assert.Equal("No element IDs provided.", Call("delete_elements", """{"element_ids":[]}""").GetProperty("error").GetString());
        // Call defaults the input to an empty object, so only the unknown name is being tested
        // here.
        Assert.Equal("Unknown tool: fly", Call("fly").GetProperty("error").GetString());
    }
}

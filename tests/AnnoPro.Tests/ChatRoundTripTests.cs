/*
 * Replays the add-in's chat loop against a local messages server. Ask appends the question to one
 * conversation and sends it in full. It records each assistant turn, runs every requested tool on
 * the model through an ExternalEvent and RevitToolHandler, and returns the tool_result blocks as a
 * user turn until a reply asks for no tool. The constructor points the static API key and URL
 * settings at the server and Dispose restores them, so the class belongs to the Settings
 * collection, whose classes xunit does not run in parallel.
 */
using System.Text.Json;
using Autodesk.Revit.UI;
using MessagesStandIn;
using RevitStandIn;
using Xunit;

namespace AnnoPro.Tests;

/// <summary>
/// The AI chat's round trip as ChatPanel.SendAndProcessAsync runs it (the panel is WPF, so its
/// loop's steps are repeated here with the same types), against the messages stand-in on 127.0.0.1.
/// </summary>
[Collection("Settings")]
public class ChatRoundTripTests : IDisposable
{
    const string Model = """
    {"unit":"mm","levels":[{"id":10,"name":"Level 1","elevation":0},{"id":11,"name":"Roof","elevation":12.5}],
     "views":[{"id":200,"kind":"FloorPlan","name":"Level 1","level":10,"scale":100}],"activeView":200}
    """;

    readonly Autodesk.Revit.DB.Document _doc = TestSetup.Load(Model);
    /// <summary>
    /// Accepts only this key; the constructor sets the same one, while
    /// ErrorStatusIsReportedWithTheApiMessage switches to another key to get a 401.
    /// </summary>
    readonly Server _server = new(key: "test-key");
    /// <summary>
    /// The settings as they were before this test, put back in Dispose because AppConfig's values
    /// outlive the test instance.
    /// </summary>
    readonly string _key = AppConfig.AppConfig.ClaudeApiKey, _url = AppConfig.AppConfig.ClaudeApiUrl;
    readonly List<ClaudeMessage> _conversation = new();
    /// <summary>What the panel shows: its bubbles and tool lines.</summary>
    readonly List<string> _shown = new();

    public ChatRoundTripTests()
    {
        AppConfig.AppConfig.ClaudeApiKey = "test-key";
        AppConfig.AppConfig.ClaudeApiUrl = _server.Url;
    }

    public void Dispose()
    {
        AppConfig.AppConfig.ClaudeApiKey = _key;
        AppConfig.AppConfig.ClaudeApiUrl = _url;
        _server.Dispose();
    }

    /// <summary>OnSend_Click's user turn, then SendAndProcessAsync's loop.</summary>
    async Task Ask(string question)
    {
        // Declared before the handler so that its OnCompleted lambda sees each new source assigned
        // per tool use; the null check drops a completion that comes before any tool has run, and
        // TrySetResult ignores a second one for the same tool.
        TaskCompletionSource<string> toolTcs = null;
        var handler = new RevitToolHandler { OnCompleted = result => toolTcs?.TrySetResult(result) };
        var toolEvent = ExternalEvent.Create(handler);
        var api = new ClaudeApiService(RevitToolHandler.GetToolDefinitions(), "system prompt");
        _conversation.Add(new ClaudeMessage { Role = "user", Content = question });
        // Any exception, including the key check and HTTP errors, ends the loop and is shown as
        // one Error line, which the last two tests match exactly.
        try
        {
            while (true)
            {
                var response = await api.SendAsync(_conversation);
                string text = string.Concat(response.Content.Where(b => b.Type == "text").Select(b => b.Text));
                var toolUses = response.Content.Where(b => b.Type == "tool_use").ToList();
                // The assistant turn is echoed back as plain dictionaries that hold only the keys
                // of each block's type, so the tool_use id is kept for the tool_result that must
                // refer to it.
                _conversation.Add(new ClaudeMessage
                {
                    Role = "assistant",
                    Content = response.Content.Select(b =>
                    {
                        var dict = new Dictionary<string, object> { { "type", b.Type } };
                        if (b.Type == "text") dict["text"] = b.Text;
                        if (b.Type == "tool_use") { dict["id"] = b.Id; dict["name"] = b.Name; dict["input"] = b.Input; }
                        return dict;
                    }).ToList()
                });
                if (!string.IsNullOrWhiteSpace(text)) _shown.Add("Claude: " + text);
                // The loop ends when a reply asks for no tool. In the levels test the first reply
                // is a get_levels tool_use with stop reason tool_use and the second is text only,
                // so two requests are made.
                if (toolUses.Count == 0 || response.StopReason != "tool_use") break;

                var toolResults = new List<ContentBlock>();
                foreach (var tu in toolUses)
                {
                    _shown.Add("Using tool: " + tu.Name);
                    toolTcs = new TaskCompletionSource<string>();
                    handler.ToolName = tu.Name;
                    handler.ToolInput = tu.Input.GetValueOrDefault();
                    // The panel resumes on Revit's UI thread; the stand-in's session is per thread.
                    Host.Open(_doc);
                    toolEvent.Raise();
                    // A handler that never completes would hang the panel: here it fails the test.
                    string result = await toolTcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
                    toolResults.Add(new ContentBlock { Type = "tool_result", ToolUseId = tu.Id, ToolResultContent = result });
                }
                // All results of one reply go back in a single user turn, in the order of the
                // tool_use blocks.
                _conversation.Add(new ClaudeMessage
                {
                    Role = "user",
                    Content = toolResults.Select(tr => new Dictionary<string, object>
                    {
                        { "type", "tool_result" }, { "tool_use_id", tr.ToolUseId }, { "content", tr.ToolResultContent }
                    }).ToList()
                });
            }
        }
        catch (Exception ex) { _shown.Add("Error: " + ex.Message); }
    }

    [Fact]
    public async Task QuestionNamingAToolRunsItOnTheModelAndTheAnswerQuotesItsResult()
    {
        await Ask("Which levels does the model have? Use get_levels.");

        // 3.81 is 12.5 × 0.3048, the internal elevation taken as feet and given in metres.
        const string levels = """{"count":2,"levels":[{"id":10,"name":"Level 1","elevation_internal":0,"elevation_meters":0},"""
            + """{"id":11,"name":"Roof","elevation_internal":12.5,"elevation_meters":3.81}]}""";
        Assert.Equal(new[] { "Using tool: get_levels", "Claude: The tools answered: " + levels }, _shown);
        // One request brought back the tool_use, and the other carried its result.
        Assert.Equal(2, _server.Received);

        // The tool_result answers the tool_use by its id, as the API requires.
        var turns = JsonSerializer.SerializeToElement(_conversation);
        Assert.Equal(new[] { "user", "assistant", "user", "assistant" }, turns.EnumerateArray().Select(t => t.GetProperty("role").GetString()));
        var use = turns[1].GetProperty("content")[0];
        var result = turns[2].GetProperty("content")[0];
        Assert.Equal("get_levels", use.GetProperty("name").GetString());
        Assert.Equal(use.GetProperty("id").GetString(), result.GetProperty("tool_use_id").GetString());
        Assert.Equal(levels, result.GetProperty("content").GetString());
    }

    [Fact]
    public async Task MissingKeyIsRefusedBeforeAnythingIsSent()
    {
        // A key made only of whitespace counts as unset, so the request is refused before it is
        // sent.
        AppConfig.AppConfig.ClaudeApiKey = " ";
        await Ask("Which levels are there? get_levels");

        Assert.Equal(new[] { "Error: Claude API key is not set. Open Settings → AI Chat tab and enter your key." }, _shown);
        Assert.Equal(0, _server.Received);
    }

    [Fact]
    public async Task ErrorStatusIsReportedWithTheApiMessage()
    {
        AppConfig.AppConfig.ClaudeApiKey = "not-the-key";
        await Ask("hello");

        Assert.Equal(new[] { "Error: Claude API 401: invalid x-api-key" }, _shown);
        Assert.Equal(1, _server.Received);
    }
}

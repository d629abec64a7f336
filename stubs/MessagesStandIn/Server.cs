// Stand-in of the chat service's messages endpoint, used to run and test the chat here.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MessagesStandIn;

/// <summary>
/// Answers every POST on 127.0.0.1 by plain rules computed from the request: no x-api-key (or not
/// the key given) → 401; tool_result blocks in the last user turn → a text quoting them; a tool
/// named in its text → a tool_use of that tool; otherwise a text echoing the question.
/// </summary>
public sealed class Server : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _key;
    int _received;

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/v1/messages";
    /// <summary>Requests received so far, refused ones included.</summary>
    public int Received => _received;

    public Server(int port = 0, string key = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _key = key;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            Interlocked.Increment(ref _received);
            string key = ctx.Request.Headers["x-api-key"];
            (int status, string body) = string.IsNullOrEmpty(key) ? (401, Error("authentication_error", "x-api-key header is required"))
                : _key != null && key != _key ? (401, Error("authentication_error", "invalid x-api-key"))
                : Answer(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }

    static string Error(string type, string message) =>
        new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }.ToJsonString();

    static (int, string) Answer(string json)
    {
        try
        {
            var request = JsonNode.Parse(json);
            var content = request["messages"].AsArray().Last(m => (string)m["role"] == "user")["content"];
            var blocks = content as JsonArray ?? new JsonArray();
            string text = content is JsonArray ? string.Concat(blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"])) : (string)content;

            var results = blocks.Where(b => (string)b["type"] == "tool_result").Select(b => b["content"]?.ToString()).ToList();
            if (results.Count > 0)
                return (200, Message(request, new JsonObject { ["type"] = "text", ["text"] = "The tools answered: " + string.Join("\n", results) }, "end_turn"));

            // The tool named earliest in the text (the longest name where two start at the same place).
            string tool = (request["tools"] as JsonArray ?? new JsonArray()).Select(t => (string)t["name"])
                .Where(n => text.Contains(n)).OrderBy(n => text.IndexOf(n)).ThenByDescending(n => n.Length).FirstOrDefault();
            if (tool == null)
                return (200, Message(request, new JsonObject { ["type"] = "text", ["text"] = "You asked: " + text }, "end_turn"));

            int brace = text.IndexOf('{', text.IndexOf(tool) + tool.Length);
            JsonNode input = new JsonObject();
            if (brace >= 0)
            {
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[brace..]), new JsonReaderOptions { AllowMultipleValues = true });
                input = JsonNode.Parse(JsonDocument.ParseValue(ref reader).RootElement.GetRawText());
            }
            var use = new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..24], ["name"] = tool, ["input"] = input };
            return (200, Message(request, use, "tool_use"));
        }
        catch (Exception ex) { return (400, Error("invalid_request_error", ex.Message)); }
    }

    static string Message(JsonNode request, JsonNode block, string stopReason) => new JsonObject
    {
        ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..24], ["type"] = "message", ["role"] = "assistant",
        ["model"] = request["model"]?.DeepClone(), ["content"] = new JsonArray(block), ["stop_reason"] = stopReason,
    }.ToJsonString();

    public void Dispose() => _listener.Close();
}

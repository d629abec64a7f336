using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AnnoPro
{
    /// <summary>
    /// One turn of the conversation. Content is either the plain text of a user turn or a list of
    /// content blocks.
    /// </summary>
    public class ClaudeMessage
    {
        [JsonPropertyName("role")]    public string Role    { get; set; } = "user";
        [JsonPropertyName("content")] public object Content { get; set; } = "";
    }

    public class ContentBlock
    {
        [JsonPropertyName("type")]        public string       Type              { get; set; } = "";
        [JsonPropertyName("text")]        public string?      Text              { get; set; }
        [JsonPropertyName("id")]          public string?      Id                { get; set; }
        [JsonPropertyName("name")]        public string?      Name              { get; set; }
        [JsonPropertyName("input")]       public JsonElement? Input             { get; set; }
        [JsonPropertyName("tool_use_id")] public string?      ToolUseId         { get; set; }
        [JsonPropertyName("content")]     public string?      ToolResultContent { get; set; }
    }

    public class ToolDefinition
    {
        [JsonPropertyName("name")]         public string      Name        { get; set; } = "";
        [JsonPropertyName("description")]  public string      Description { get; set; } = "";
        [JsonPropertyName("input_schema")] public JsonElement InputSchema { get; set; }
    }

    public class ClaudeResponse
    {
        [JsonPropertyName("id")]          public string?            Id         { get; set; }
        [JsonPropertyName("content")]     public List<ContentBlock> Content    { get; set; } = new();
        [JsonPropertyName("stop_reason")] public string?            StopReason { get; set; }
        [JsonPropertyName("error")]       public ClaudeError?       Error      { get; set; }
    }

    public class ClaudeError
    {
        [JsonPropertyName("type")]    public string? Type    { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}

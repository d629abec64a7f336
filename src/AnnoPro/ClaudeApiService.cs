/*
 * Sends a chat request to the Claude Messages API and returns the parsed reply. ClaudeRequest is
 * the JSON body. ClaudeApiService fills it with the system prompt and tools fixed at construction
 * plus the messages of each call, then posts it with the key from AppConfig. It either
 * deserializes the reply or throws with the error message the API returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AnnoPro
{
    public class ClaudeRequest
    {
        [JsonPropertyName("model")]         public string                 Model    { get; set; } = "claude-sonnet-4-20250514";
        [JsonPropertyName("max_tokens")]    public int                    MaxTokens { get; set; } = 4096;
        /// <summary>
        /// Left out of the JSON when null, so a request without a system prompt carries no "system"
        /// field.
        /// </summary>
        [JsonPropertyName("system")]        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                                            public string?                System   { get; set; }
        [JsonPropertyName("messages")]      public List<ClaudeMessage>    Messages { get; set; } = new();
        [JsonPropertyName("tools")]         [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                                            public List<ToolDefinition>?  Tools    { get; set; }
    }

    public class ClaudeApiService
    {
        /// <summary>
        /// One HttpClient is shared by every instance and every call rather than created per
        /// request.
        /// </summary>
        private static readonly HttpClient _http = new();
        /// <summary>
        /// Read from AppConfig on each access, so a changed URL applies to the next send.
        /// </summary>
        private static string ApiUrl => AppConfig.AppConfig.ClaudeApiUrl;

        private readonly List<ToolDefinition> _tools;
        private readonly string               _systemPrompt;

        public ClaudeApiService(List<ToolDefinition> tools, string systemPrompt)
        {
            _tools        = tools;
            _systemPrompt = systemPrompt;
        }

        public async Task<ClaudeResponse?> SendAsync(List<ClaudeMessage> messages)
        {
            string apiKey = AppConfig.AppConfig.ClaudeApiKey;
            // Checked on every call before any request is built; a blank key throws without
            // contacting the API.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("Claude API key is not set. Open Settings → AI Chat tab and enter your key.");

            var request = new ClaudeRequest
            {
                System   = _systemPrompt,
                Messages = messages,
                Tools    = _tools?.Count > 0 ? _tools : null
            };

            string json = JsonSerializer.Serialize(request, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            httpRequest.Headers.Add("x-api-key",         apiKey);
            httpRequest.Headers.Add("anthropic-version", "2023-06-01");

            var httpResp = await _http.SendAsync(httpRequest);
            string body  = await httpResp.Content.ReadAsStringAsync();

            if (!httpResp.IsSuccessStatusCode)
            {
                // Error bodies are parsed as a response so the error message can be reported; if
                // none is found, or the body is not JSON, the raw body is used.
                ClaudeResponse? errBody = null;
                try { errBody = JsonSerializer.Deserialize<ClaudeResponse>(body); } catch (JsonException) { }
                string msg  = errBody?.Error?.Message ?? body;
                throw new HttpRequestException($"Claude API {(int)httpResp.StatusCode}: {msg}");
            }

            // Returns null if the body is the JSON literal null; other malformed bodies throw
            // JsonException.
            return JsonSerializer.Deserialize<ClaudeResponse>(body);
        }
    }
}

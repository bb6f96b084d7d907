// Stand-in for an upstream LLM provider, for Pulse's Gage proxy (and the agent behind it) on a
// machine that reaches no real provider. There is no model here: every answer is deterministic.
//   POST /v1/chat/completions  OpenAI-compatible chat completions (SSE chunks when "stream": true)
//   POST /v1/messages          Anthropic messages (SSE events when "stream": true)
// Rules, the same on both wires:
//   - the conversation's last message is a tool result: a text answer that quotes that result;
//   - else the last user message names one of the request's tools: a call to that tool, with the
//     schema's required arguments filled with empty values ({} when none are required);
//   - else a short text echoing the last user message.
// Keys are not checked. Start: dotnet Selravo.Stubs.Llm.dll --urls http://127.0.0.1:4599
using System.Text.Json.Nodes;

var app = Selravo.Stubs.Llm.LlmStandIn.Build(args);
app.Run();

namespace Selravo.Stubs.Llm
{
    public static class LlmStandIn
    {
        /// <summary>The stand-in's web application, with its two endpoints mapped.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            var app = builder.Build();
            app.MapPost("/v1/chat/completions", async (HttpContext ctx) => await OpenAiAsync(ctx, await ReadAsync(ctx)));
            app.MapPost("/v1/messages", async (HttpContext ctx) => await AnthropicAsync(ctx, await ReadAsync(ctx)));
            return app;
        }

        /// <summary>
        /// A body that parses to anything but a JSON object is read as an empty object and answered
        /// with an echo of an empty message. A real provider rejects such a request with a 400
        /// error. A body that is not JSON at all throws out of the handler instead.
        /// </summary>
        private static async Task<JsonObject> ReadAsync(HttpContext ctx)
            => JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted)) as JsonObject ?? [];

        /// <summary>What the model says: a text, or a call of one tool with its arguments.</summary>
        private sealed record Answer(string? Text, string? Tool, JsonObject? Arguments)
        {
            /// <summary>
            /// Tool-call ids start with "call_" on both wires, including in the Anthropic tool_use
            /// blocks, whose ids from Anthropic start with "toolu_".
            /// </summary>
            public string Id { get; } = "call_" + Guid.NewGuid().ToString("N")[..12];
        }

        private static Answer Decide(string? toolResult, string lastUserText, IEnumerable<(string Name, JsonNode? Schema)> tools)
        {
            if (toolResult is not null)
                return new Answer($"The tool answered: {toolResult}", null, null);
            // The longest name that the message holds, so "get_logs" does not win over "get_logs_tail".
            var named = tools.Where(t => t.Name.Length > 0 && lastUserText.Contains(t.Name, StringComparison.Ordinal))
                .OrderByDescending(t => t.Name.Length).FirstOrDefault();
            if (named.Name is not null)
                return new Answer(null, named.Name, MinimalArguments(named.Schema));
            return new Answer($"Echo: {lastUserText}", null, null);
        }

        /// <summary>The schema's required properties, each with an empty value of its type.</summary>
        private static JsonObject MinimalArguments(JsonNode? schema)
        {
            var arguments = new JsonObject();
            if (schema?["required"] is not JsonArray required)
                return arguments;
            foreach (var name in required.Select(r => r?.GetValue<string>()).OfType<string>())
            {
                var property = schema["properties"]?[name];
                var type = property?["type"] is JsonArray types ? types.FirstOrDefault()?.ToString() : property?["type"]?.ToString();
                arguments[name] = property?["enum"] is JsonArray { Count: > 0 } values ? values[0]!.DeepClone() : type switch
                {
                    "integer" or "number" => 0,
                    "boolean" => false,
                    "array" => new JsonArray(),
                    "object" => new JsonObject(),
                    _ => "",
                };
            }
            return arguments;
        }

        /// <summary>The text of a message's content: a plain string or the text of its parts.</summary>
        private static string TextOf(JsonNode? content) => content switch
        {
            JsonValue value => value.ToString(),
            JsonArray parts => string.Join("\n", parts.Select(p => p?["type"]?.ToString() switch
            {
                "text" => p["text"]?.ToString(),
                "tool_result" => TextOf(p["content"]),
                _ => null,
            }).OfType<string>()),
            _ => "",
        };

        private static bool Streams(JsonObject request) => request["stream"] is JsonValue v && v.TryGetValue(out bool s) && s;

        private static string Model(JsonObject request) => request["model"]?.ToString() ?? "stand-in";

        /// <summary>
        /// Token counts here are a length estimate, a quarter of the characters plus one: a
        /// 40-character text counts 11, and an empty or null one counts 1. The providers count
        /// their tokenizer's tokens instead. The prompt figure is taken over the whole request
        /// JSON, keys and punctuation included.
        /// </summary>
        private static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 1 : text.Length / 4 + 1;

        private static async Task StartEventsAsync(HttpContext ctx)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }

        private static async Task EventAsync(HttpContext ctx, string? name, JsonNode data)
        {
            var frame = (name is null ? "" : $"event: {name}\n") + $"data: {data.ToJsonString()}\n\n";
            await ctx.Response.WriteAsync(frame, ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }

        // ---- OpenAI-compatible chat completions ----

        private static async Task OpenAiAsync(HttpContext ctx, JsonObject request)
        {
            var messages = request["messages"] as JsonArray ?? [];
            var last = messages.LastOrDefault();
            var toolResult = last?["role"]?.ToString() == "tool" ? TextOf(last["content"]) : null;
            var lastUser = messages.LastOrDefault(m => m?["role"]?.ToString() == "user");
            var tools = (request["tools"] as JsonArray ?? []).Select(t => (t?["function"]?["name"]?.ToString() ?? "", t?["function"]?["parameters"]));
            var answer = Decide(toolResult, TextOf(lastUser?["content"]), tools);

            var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var finish = answer.Tool is null ? "stop" : "tool_calls";
            var usage = new JsonObject { ["prompt_tokens"] = Tokens(request.ToJsonString()), ["completion_tokens"] = Tokens(answer.Text), ["total_tokens"] = Tokens(request.ToJsonString()) + Tokens(answer.Text) };
            JsonArray? ToolCalls(bool indexed) => answer.Tool is null ? null : [new JsonObject
            {
                ["index"] = indexed ? 0 : null, ["id"] = answer.Id, ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = answer.Tool, ["arguments"] = answer.Arguments!.ToJsonString() },
            }];

            if (!Streams(request))
            {
                var calls = ToolCalls(indexed: false);
                calls?.OfType<JsonObject>().ToList().ForEach(c => c.Remove("index"));
                await ctx.Response.WriteAsJsonAsync(new JsonObject
                {
                    ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = Model(request),
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0, ["finish_reason"] = finish,
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text, ["tool_calls"] = calls },
                    }),
                    ["usage"] = usage,
                }, ctx.RequestAborted);
                return;
            }

            JsonObject Chunk(JsonObject delta, string? finishReason, JsonObject? chunkUsage = null) => new()
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = Model(request),
                ["choices"] = chunkUsage is null ? new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }) : new JsonArray(),
                ["usage"] = chunkUsage,
            };
            await StartEventsAsync(ctx);
            await EventAsync(ctx, null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
            if (answer.Tool is not null)
                await EventAsync(ctx, null, Chunk(new JsonObject { ["tool_calls"] = ToolCalls(indexed: true) }, null));
            else
                foreach (var piece in Pieces(answer.Text!))
                    await EventAsync(ctx, null, Chunk(new JsonObject { ["content"] = piece }, null));
            await EventAsync(ctx, null, Chunk(new JsonObject(), finish));
            if (request["stream_options"]?["include_usage"] is JsonValue include && include.TryGetValue(out bool yes) && yes)
                await EventAsync(ctx, null, Chunk(new JsonObject(), null, usage));
            await ctx.Response.WriteAsync("data: [DONE]\n\n", ctx.RequestAborted);
        }

        /// <summary>A text in a few pieces, as a stream delivers it.</summary>
        private static IEnumerable<string> Pieces(string text)
        {
            for (var at = 0; at < text.Length; at += 16)
                yield return text.Substring(at, Math.Min(16, text.Length - at));
        }

        // ---- Anthropic messages ----

        private static async Task AnthropicAsync(HttpContext ctx, JsonObject request)
        {
            // The request's max_tokens, which Anthropic requires, is never read, and neither are
            // its system prompt or temperature. A request without max_tokens is therefore answered
            // rather than refused, and no answer is ever cut short by it.
            var messages = request["messages"] as JsonArray ?? [];
            var last = messages.LastOrDefault();
            var lastBlocks = last?["content"] as JsonArray;
            var toolResult = last?["role"]?.ToString() == "user" && lastBlocks is not null && lastBlocks.Any(b => b?["type"]?.ToString() == "tool_result")
                ? string.Join("\n", lastBlocks.Where(b => b?["type"]?.ToString() == "tool_result").Select(b => TextOf(b!["content"])))
                : null;
            var lastUser = messages.LastOrDefault(m => m?["role"]?.ToString() == "user");
            var tools = (request["tools"] as JsonArray ?? []).Select(t => (t?["name"]?.ToString() ?? "", t?["input_schema"]));
            var answer = Decide(toolResult, TextOf(lastUser?["content"]), tools);

            var id = "msg_" + Guid.NewGuid().ToString("N")[..20];
            var stop = answer.Tool is null ? "end_turn" : "tool_use";
            var inputTokens = Tokens(request.ToJsonString());
            JsonObject Block(bool streamed) => answer.Tool is null
                ? new JsonObject { ["type"] = "text", ["text"] = streamed ? "" : answer.Text }
                : new JsonObject { ["type"] = "tool_use", ["id"] = answer.Id, ["name"] = answer.Tool, ["input"] = streamed ? new JsonObject() : answer.Arguments!.DeepClone() };

            if (!Streams(request))
            {
                await ctx.Response.WriteAsJsonAsync(new JsonObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = Model(request),
                    ["content"] = new JsonArray(Block(streamed: false)), ["stop_reason"] = stop, ["stop_sequence"] = null,
                    ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = Tokens(answer.Text) },
                }, ctx.RequestAborted);
                return;
            }

            await StartEventsAsync(ctx);
            await EventAsync(ctx, "message_start", new JsonObject
            {
                ["type"] = "message_start",
                ["message"] = new JsonObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = Model(request), ["content"] = new JsonArray(),
                    ["stop_reason"] = null, ["stop_sequence"] = null,
                    ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = 1 },
                },
            });
            await EventAsync(ctx, "content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = 0, ["content_block"] = Block(streamed: true) });
            if (answer.Tool is not null)
                await EventAsync(ctx, "content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = answer.Arguments!.ToJsonString() },
                });
            else
                foreach (var piece in Pieces(answer.Text!))
                    await EventAsync(ctx, "content_block_delta", new JsonObject
                    {
                        ["type"] = "content_block_delta", ["index"] = 0,
                        ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece },
                    });
            await EventAsync(ctx, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
            await EventAsync(ctx, "message_delta", new JsonObject
            {
                ["type"] = "message_delta",
                ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
                ["usage"] = new JsonObject { ["output_tokens"] = Tokens(answer.Text) },
            });
            await EventAsync(ctx, "message_stop", new JsonObject { ["type"] = "message_stop" });
        }
    }
}

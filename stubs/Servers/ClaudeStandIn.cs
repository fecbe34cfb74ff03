// Stand-in for Claude's Messages API (POST /v1/messages, streamed as server-sent events). It
// cannot think: the answer is composed from the request itself — the newest question in the
// prompt and the screenshots that came with it — and the token counts from the sizes of the
// request and the answer, with cache reads when the same cached system prompt comes again.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InterviewCopilot.Core.Cost;

namespace InterviewCopilot.Servers;

/// <summary>What an answer is composed from, whichever endpoint it came in on.</summary>
internal sealed record AnswerRequest(
    string Model, int MaxTokens, string SystemText, bool CacheSystem, string UserText, IReadOnlyList<(int Width, int Height)> Images);

/// <summary>System prompts already written to the cache, per caller (API key or account).</summary>
internal sealed class PromptCache
{
    private readonly ConcurrentDictionary<string, bool> _seen = new();

    /// <summary>True when this caller cached the same text before; records it either way.</summary>
    public bool Hit(string scope, string text) =>
        !_seen.TryAdd(scope + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))), true);
}

internal static class ClaudeStandIn
{
    public static void Map(WebApplication app, string apiKey, PromptCache cache) =>
        app.MapPost("/v1/messages", async (HttpContext context) =>
        {
            var key = context.Request.Headers["x-api-key"].ToString();
            if (string.IsNullOrEmpty(apiKey) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(apiKey)))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } });
                return;
            }

            var body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
            await AnswerStream.WriteAsync(context.Response, Parse(body!), cache, "key:" + key, context.RequestAborted);
        });

    private static AnswerRequest Parse(JsonNode body)
    {
        var system = body["system"]?.AsArray() ?? [];
        var content = body["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
        var text = new StringBuilder();
        var images = new List<(int, int)>();
        if (content is JsonValue plain) text.Append((string?)plain);
        foreach (var block in content as JsonArray ?? [])
        {
            if ((string?)block?["type"] == "text") text.Append((string?)block["text"]);
            else if ((string?)block?["type"] == "image") images.Add(PngSize((string?)block["source"]?["data"]));
        }
        return new AnswerRequest(
            (string?)body["model"] ?? "unknown",
            (int?)body["max_tokens"] ?? 1024,
            string.Join("\n", system.Select(b => (string?)b?["text"])),
            system.Any(b => b?["cache_control"] is not null),
            text.ToString(),
            images);
    }

    /// <summary>Width and height from a base64 PNG's header; 0×0 when it is not one.</summary>
    internal static (int Width, int Height) PngSize(string? base64)
    {
        if (string.IsNullOrEmpty(base64) || base64.Length < 32) return (0, 0);
        var header = Convert.FromBase64String(base64[..32]);
        return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }
}

/// <summary>Composes an answer and streams it as the Messages API's server-sent events.</summary>
internal static class AnswerStream
{
    /// <summary>About the pace a model streams at.</summary>
    private static readonly TimeSpan WordInterval = TimeSpan.FromMilliseconds(15);

    public static async Task<TokenUsage> WriteAsync(HttpResponse response, AnswerRequest request, PromptCache cache, string scope, CancellationToken ct)
    {
        var answer = Compose(request);
        var stopReason = "end_turn";
        if (Tokens(answer) > request.MaxTokens)
        {
            answer = answer[..(request.MaxTokens * 4)];
            stopReason = "max_tokens";
        }

        var systemTokens = Tokens(request.SystemText);
        var allInput = systemTokens + Tokens(request.UserText) + request.Images.Sum(i => Math.Max(1, i.Width * i.Height / 750));
        var cached = request.CacheSystem && cache.Hit(scope, request.SystemText);
        var usage = new TokenUsage(
            request.CacheSystem ? allInput - systemTokens : allInput,
            Tokens(answer),
            request.CacheSystem && !cached ? systemTokens : 0,
            cached ? systemTokens : 0);

        response.ContentType = "text/event-stream";
        await Send(response, "message_start", new
        {
            type = "message_start",
            message = new
            {
                id = "msg_" + Guid.NewGuid().ToString("N"), type = "message", role = "assistant", model = request.Model,
                usage = new { input_tokens = usage.InputTokens, cache_creation_input_tokens = usage.CacheCreationInputTokens, cache_read_input_tokens = usage.CacheReadInputTokens, output_tokens = 1 },
            },
        }, ct);
        await Send(response, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }, ct);
        foreach (var piece in Pieces(answer))
        {
            await Send(response, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } }, ct);
            await Task.Delay(WordInterval, ct);
        }
        await Send(response, "content_block_stop", new { type = "content_block_stop", index = 0 }, ct);
        await Send(response, "message_delta", new { type = "message_delta", delta = new { stop_reason = stopReason }, usage = new { output_tokens = usage.OutputTokens } }, ct);
        await Send(response, "message_stop", new { type = "message_stop" }, ct);
        return usage;
    }

    /// <summary>About four characters a token, as for English text.</summary>
    private static int Tokens(string text) => (text.Length + 3) / 4;

    /// <summary>Answers the newest question in the prompt: its last line that asks one, else its last line.</summary>
    private static string Compose(AnswerRequest request)
    {
        var lines = request.UserText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var question = lines.LastOrDefault(l => l.Contains('?')) ?? lines.LastOrDefault() ?? "(nothing was asked)";
        var answer = $"Answering \"{question}\": I would start from what the role needs and give one concrete example.";
        if (request.Images.Count > 0)
            answer += $" {request.Images.Count} screenshot{(request.Images.Count == 1 ? "" : "s")} came with it ({string.Join(", ", request.Images.Select(i => $"{i.Width}x{i.Height}"))}).";
        return answer;
    }

    // Word by word, as a model streams.
    private static IEnumerable<string> Pieces(string text)
    {
        var start = 0;
        for (var i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] != ' ') continue;
            yield return text[start..i];
            start = i;
        }
    }

    private static async Task Send(HttpResponse response, string name, object data, CancellationToken ct)
    {
        await response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n", ct);
        await response.Body.FlushAsync(ct);
    }
}

// Stand-in for Deepgram's live transcription socket (wss …/v1/listen). It cannot recognise
// words: it finds utterances by level in the PCM it receives and reports each one by number,
// duration and level — interim results while it goes on, a final one with speech_final once
// `endpointing` ms of silence follow it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace InterviewCopilot.Servers;

internal static class DeepgramStandIn
{
    public static void Map(WebApplication app, StandInBackend backend) =>
        app.Map("/v1/listen", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var header = context.Request.Headers.Authorization.ToString();
            var account = header.StartsWith("Token ", StringComparison.Ordinal) ? backend.UseSttToken(header[6..]) : null;
            if (account is null)
            {
                context.Response.StatusCode = 401;
                return;
            }

            var query = context.Request.Query;
            var detector = new UtteranceDetector(
                int.TryParse(query["sample_rate"], out var rate) ? rate : 16000,
                int.TryParse(query["channels"], out var channels) ? channels : 1,
                int.TryParse(query["endpointing"], out var endpointing) ? endpointing : 10);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var ct = context.RequestAborted;

            var encoding = query["encoding"].ToString();
            if (encoding != "linear16")
            {
                await SendAsync(socket, new { type = "Error", variant = "UNSUPPORTED_ENCODING", description = $"Encoding '{encoding}' is not supported; send linear16." }, ct);
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unsupported encoding", ct);
                return;
            }

            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult chunk;
                do
                {
                    chunk = await socket.ReceiveAsync(buffer, ct);
                    message.Write(buffer, 0, chunk.Count);
                }
                while (!chunk.EndOfMessage && chunk.MessageType != WebSocketMessageType.Close);

                if (chunk.MessageType == WebSocketMessageType.Close) break;
                if (chunk.MessageType == WebSocketMessageType.Binary)
                {
                    foreach (var result in detector.Feed(message.GetBuffer().AsSpan(0, (int)message.Length)))
                        await SendAsync(socket, result, ct);
                    backend.ChargeTranscription(account, message.Length / (double)detector.BytesPerSecond);
                    continue;
                }
                // KeepAlive needs no answer; CloseStream flushes what is pending and ends the stream.
                if (Encoding.UTF8.GetString(message.ToArray()).Contains("\"CloseStream\"", StringComparison.Ordinal))
                {
                    foreach (var result in detector.Flush())
                        await SendAsync(socket, result, ct);
                    await SendAsync(socket, new { type = "Metadata", duration = detector.AudioSeconds }, ct);
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stream closed", ct);
                    return;
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
        });

    private static Task SendAsync(WebSocket socket, object message, CancellationToken ct) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);
}

/// <summary>
/// Finds utterances in 16-bit PCM by the level of each 20 ms window.
/// </summary>
internal sealed class UtteranceDetector(int sampleRate, int channels, int endpointingMs)
{
    /// <summary>Windows at or above this level are speech.</summary>
    private const double SpeechDb = -45;
    private const int WindowMs = 20;
    private const int InterimEveryMs = 500;

    private readonly List<byte> _pending = [];
    private readonly int _windowBytes = sampleRate * channels * 2 * WindowMs / 1000;
    private int _audioMs;
    private int _number;
    private bool _inSpeech;
    private int _startMs;
    private int _speechMs;
    private int _silenceMs;
    private int _lastInterimMs;
    private double _levelSum;

    public int BytesPerSecond => sampleRate * channels * 2;

    public double AudioSeconds => _audioMs / 1000.0;

    public IEnumerable<object> Feed(ReadOnlySpan<byte> pcm)
    {
        var results = new List<object>();
        foreach (var b in pcm) _pending.Add(b);
        var offset = 0;
        for (; offset + _windowBytes <= _pending.Count; offset += _windowBytes)
        {
            var level = LevelDb(offset);
            if (level >= SpeechDb)
            {
                if (!_inSpeech)
                {
                    _inSpeech = true;
                    _number++;
                    _startMs = _audioMs;
                    _speechMs = 0;
                    _levelSum = 0;
                    _lastInterimMs = _audioMs;
                }
                _silenceMs = 0;
                _speechMs += WindowMs;
                _levelSum += level;
                if (_audioMs - _lastInterimMs >= InterimEveryMs)
                {
                    _lastInterimMs = _audioMs;
                    results.Add(Result(isFinal: false, speechFinal: false));
                }
            }
            else if (_inSpeech && (_silenceMs += WindowMs) >= endpointingMs)
            {
                results.Add(Result(isFinal: true, speechFinal: true));
                _inSpeech = false;
            }
            _audioMs += WindowMs;
        }
        _pending.RemoveRange(0, offset);
        return results;
    }

    /// <summary>An utterance still going on when the stream closes is finalised as it stands.</summary>
    public IEnumerable<object> Flush()
    {
        if (!_inSpeech) return [];
        _inSpeech = false;
        return [Result(isFinal: true, speechFinal: false)];
    }

    private object Result(bool isFinal, bool speechFinal)
    {
        var seconds = _speechMs / 1000.0;
        var text = FormattableString.Invariant($"Utterance {_number}: {seconds:F1} seconds of speech at {_levelSum / (_speechMs / WindowMs):F0} dBFS.");
        return new
        {
            type = "Results",
            start = _startMs / 1000.0,
            duration = seconds,
            is_final = isFinal,
            speech_final = speechFinal,
            channel = new { alternatives = new[] { new { transcript = text, confidence = 0.9 } } },
        };
    }

    // RMS of one window across all channels, in dBFS.
    private double LevelDb(int offset)
    {
        double sum = 0;
        for (var i = offset; i < offset + _windowBytes; i += 2)
        {
            var sample = (short)(_pending[i] | (_pending[i + 1] << 8)) / 32768.0;
            sum += sample * sample;
        }
        var rms = Math.Sqrt(sum / (_windowBytes / 2));
        return rms <= 0 ? -120 : 20 * Math.Log10(rms);
    }
}

/*
 * Streams audio frames to Deepgram's live transcription WebSocket and yields the transcripts that
 * come back. StreamAsync copies incoming audio into a bounded channel on a background task and
 * starts a session loop that connects, sends and receives. It then reads transcript events from an
 * unbounded channel, which the loop completes when it ends. The session loop reconnects with
 * capped exponential backoff plus jitter, and stops on cancellation, end of audio, a missing
 * credential or a Deepgram Error frame. Across concurrent streams, _activeStreams and _announced
 * make the no-credential status appear once until every stream has ended.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Audio;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Profiles;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Stt;

public sealed class DeepgramSpeechToText : ISpeechToText
{
    /// <summary>
    /// If no audio arrives within this many milliseconds, the send loop sends a KeepAlive text
    /// message instead, so an idle connection stays up.
    /// </summary>
    private const int KeepAliveIntervalMs = 5000;
    /// <summary>
    /// Failures in a row before the one-time "unavailable" status is published; reconnecting
    /// continues after that.
    /// </summary>
    private const int MaxReconnectAttempts = 6;
    /// <summary>
    /// Frames held between the audio reader and the send loop; with DropOldest a full buffer
    /// discards its oldest frame, so the reader never waits on a slow or reconnecting socket.
    /// </summary>
    private const int AudioBufferCapacity = 256;

    private readonly ISttCredentialProvider _credentials;
    private readonly IEventBus _bus;
    private readonly ILogger<DeepgramSpeechToText> _logger;
    /// <summary>
    /// Number of StreamAsync enumerations running at once on this instance; when it drops back to
    /// zero, _announced is reset.
    /// </summary>
    private int _activeStreams;
    /// <summary>
    /// 0 or 1; the first AnnounceNoCredential call flips it to 1 and is the only one that publishes
    /// until the reset.
    /// </summary>
    private int _announced;

    public DeepgramSpeechToText(
        ISttCredentialProvider credentials,
        IEventBus bus,
        ILogger<DeepgramSpeechToText> logger)
    {
        _credentials = credentials;
        _bus = bus;
        _logger = logger;
    }

    internal static string BuildUrl(
        string languageParam,
        int endpointingMs,
        int sampleRate,
        int channels,
        string? host = null) =>
        $"wss://{(string.IsNullOrWhiteSpace(host) ? "api.deepgram.com" : host)}/v1/listen"
        + $"?model=nova-3"
        + $"&language={Uri.EscapeDataString(languageParam)}"
        + $"&encoding=linear16"
        + $"&sample_rate={sampleRate}"
        + $"&channels={channels}"
        + $"&endpointing={endpointingMs}"
        + $"&interim_results=true"
        + $"&punctuate=true"
        + $"&smart_format=true"
        + $"&vad_events=true";

    /// <summary>
    /// Joins the scheme and the value with a single space, e.g. scheme "X" and value "y" give "X
    /// y".
    /// </summary>
    internal static string AuthorizationHeaderFor(SttCredential credential) =>
        credential.Scheme + " " + credential.Value;

    // An unauthorized handshake means the process-shared credential is stale.
    internal static bool IsCredentialRejection(HttpStatusCode status) =>
        status == HttpStatusCode.Unauthorized;

    /// <summary>
    /// Doubles from one second and caps at ten: attempt 1 gives 1s, 2 gives 2s, 3 gives 4s, 4 gives
    /// 8s, and 5 or more gives 10s. Attempt 0 or below throws, so callers increment before calling.
    /// </summary>
    internal static TimeSpan BackoffFor(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);
        return TimeSpan.FromSeconds(Math.Min(10, Math.Pow(2, attempt - 1)));
    }

    public async IAsyncEnumerable<TranscriptEvent> StreamAsync(
        IAsyncEnumerable<AudioFrame> audio,
        SttOptions options,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // MultiLanguage rides Deepgram's own Nova-3 multilingual code switching.
        string languageParam;
        if (options.MultiLanguage)
        {
            languageParam = "multi";
        }
        else
        {
            // Returns the language to send and reports through fellBack when the requested one was
            // replaced; the warning is logged and published once per StreamAsync call.
            languageParam = LanguageCatalog.ValidateForDeepgram(options.ListenLanguage, out var fellBack);
            if (fellBack)
            {
                var requested = options.ListenLanguage ?? "(null)";
                _logger.LogWarning(
                    "Deepgram does not support language '{Requested}'; falling back to '{Fallback}'",
                    requested, languageParam);
                _bus.Publish(new StatusEvent(
                    Source: "stt",
                    Level: StatusLevel.Warning,
                    Message: $"Listen language '{requested}' unsupported; falling back to '{languageParam}'",
                    MessageKey: "Status_LangFallback"));
            }
        }

        // The single writer is the audio reader task and the single reader is whichever session's
        // send loop is running; the channel outlives individual connections, so frames left unsent
        // survive a reconnect.
        var audioChannel = System.Threading.Channels.Channel.CreateBounded<AudioFrame>(
            new System.Threading.Channels.BoundedChannelOptions(AudioBufferCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            });

        // Unbounded, so the receive loop's TryWrite never drops a transcript while the channel is
        // open.
        var results = System.Threading.Channels.Channel.CreateUnbounded<TranscriptEvent>(
            new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true,
            });

        // Kept separate from sessionLoopCts so the finally can stop the audio reader only after
        // the session loop has finished.
        using var audioCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Ends the session loop when the consumer stops enumerating without cancelling ct.
        using var sessionLoopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Any reader error other than cancellation is logged and swallowed. Either way the finally
        // completes the audio channel, which the send loop reads as end of audio and answers with
        // CloseStream.
        var audioReader = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in audio.WithCancellation(audioCts.Token).ConfigureAwait(false))
                {
                    _ = audioChannel.Writer.TryWrite(frame);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Deepgram audio reader error");
            }
            finally
            {
                _ = audioChannel.Writer.TryComplete();
            }
        }, ct);

        // Incremented here and decremented in the finally, so the count covers exactly the span in
        // which the session loop can run.
        Interlocked.Increment(ref _activeStreams);

        var sessionLoop = Task.Run(() =>
            RunSessionLoopAsync(options, languageParam, audioChannel.Reader, results.Writer, sessionLoopCts.Token), ct);

        try
        {
            // Ends when the session loop completes the results writer, whichever way that loop
            // exits.
            await foreach (var result in results.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                yield return result;
            }
        }
        finally
        {
            // After a normal end the loop has already finished; after an early break it is still
            // running and would never end on its own.
            sessionLoopCts.Cancel();
            try
            {
                // Waits for the loop, including its socket close, before the audio reader is
                // stopped; loop exceptions are only logged at debug level.
                await sessionLoop.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Deepgram session loop for {Speaker} ended with an exception", options.Speaker);
            }
            // Stops the reader, e.g. when the consumer broke off early while audio was still
            // arriving.
            audioCts.Cancel();
            try
            {
                await audioReader.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Deepgram audio reader for {Speaker} ended with an exception", options.Speaker);
            }

            // The last stream to finish clears the flag, so a later session that again finds no
            // credential announces it again.
            if (Interlocked.Decrement(ref _activeStreams) == 0)
            {
                Volatile.Write(ref _announced, 0);
            }
        }
    }

    // Fail-closed: with no resolved credential the session is never attempted against Deepgram.
    // The StatusEvent is deduplicated on `_announced` so repeated no-credential attempts can't spam it.
    private void AnnounceNoCredential(SttCredentialResult resolved, Speaker speaker)
    {
        // Logged on every call; only the publish below is deduplicated.
        _logger.LogError(
            "STT credential unavailable ({Reason}) for {Speaker}; transcription will not run",
            resolved.Failure, speaker);
        // Only the caller that moves the flag from 0 to 1 continues to publish.
        if (Interlocked.CompareExchange(ref _announced, 1, 0) != 0)
        {
            return;
        }
        _bus.Publish(new StatusEvent(
            Source: "stt",
            Level: StatusLevel.Error,
            Message: resolved.Message!,
            MessageKey: "Status_SttNoCredential"));
    }

    /// <summary>
    /// Each pass of the while loop is one connection attempt. Every exit path, whether return,
    /// break or exception, reaches the finally that completes the results channel and so ends
    /// StreamAsync's enumeration.
    /// </summary>
    private async Task RunSessionLoopAsync(
        SttOptions options,
        string languageParam,
        System.Threading.Channels.ChannelReader<AudioFrame> audio,
        System.Threading.Channels.ChannelWriter<TranscriptEvent> results,
        CancellationToken ct)
    {
        var speaker = options.Speaker;
        // Failures in the current outage; 0 means no failure yet, which also suppresses the
        // "reconnected" status on the first connect.
        var attempt = 0;
        var announcedGiveUp = false;
        // Set through the receive loop's onFatal callback and checked once the session has been
        // torn down.
        string? fatalError = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Set through onResult when the receive loop emits a transcript during this
                // connection.
                var producedThisRun = false;
                try
                {
                    var resolved = await _credentials.GetAsync(ct).ConfigureAwait(false);
                    if (resolved.Credential is not { } credential)
                    {
                        // Returning completes the results channel, so the consumer's enumeration
                        // ends without any transcript.
                        AnnounceNoCredential(resolved, speaker);
                        return; // No retry, no blind reconnect.
                    }
                    var url = BuildUrl(languageParam, options.EndpointingMs, AudioFormat.OutputSampleRate, AudioFormat.OutputChannels, credential.Host);
                    using var ws = new System.Net.WebSockets.ClientWebSocket();
                    // Makes ws.HttpStatusCode available after a failed handshake, which the catch
                    // filter below reads to detect a 401.
                    ws.Options.CollectHttpResponseDetails = true;
                    ws.Options.SetRequestHeader("Authorization", AuthorizationHeaderFor(credential));
                    try
                    {
                        await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
                    }
                    catch (System.Net.WebSockets.WebSocketException)
                        when (IsCredentialRejection(ws.HttpStatusCode))
                    {
                        // Proactive invalidation: the process-shared resolution is stale — drop it
                        // so the outer loop's next pass resolves a fresh credential instead of re-failing
                        // against the cached one.
                        _logger.LogWarning(
                            "Deepgram rejected the {Speaker} handshake as unauthorized; refreshing the STT credential",
                            speaker);
                        // Rethrown so the general catch below logs the failure and the normal
                        // backoff and retry path runs with a freshly resolved credential.
                        _credentials.Invalidate();
                        throw;
                    }
                    _logger.LogInformation("Deepgram WS connected ({Speaker}): {Url}", speaker, url);
                    // A non-zero attempt means this connection follows at least one failure, so
                    // recovery is announced.
                    if (attempt > 0)
                    {
                        _bus.Publish(new StatusEvent(
                            Source: "stt",
                            Level: StatusLevel.Info,
                            Message: $"{speaker} transcription reconnected",
                            MessageKey: "Status_SttResumed"));
                    }

                    // Per-connection token: cancelling it stops both loops of this session without
                    // cancelling the outer token.
                    using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The send and receive loops are started together.
                    var send = SendLoopAsync(ws, audio, sessionCts.Token);
                    var receive = ReceiveLoopAsync(
                        ws, results, speaker, languageParam, onResult: () => producedThisRun = true,
                        onFatal: description => fatalError = description, sessionCts.Token);
                    await Task.WhenAny(send, receive).ConfigureAwait(false);
                    // After CloseStream the receive loop runs until the service closes the socket,
                    // so the flushed final transcripts still arrive.
                    if (send.IsCompleted && audio.Completion.IsCompleted)
                        await receive.ConfigureAwait(false);
                    // Otherwise whichever loop ends first takes the other down, so a dead socket
                    // never leaves a half-open session.
                    sessionCts.Cancel();
                    // Both loops catch their own errors; this only ensures both have stopped
                    // before the socket is closed and disposed.
                    try { await Task.WhenAll(send, receive).ConfigureAwait(false); } catch { }
                    // A normal close handshake is attempted only if the socket is still open, e.g.
                    // after the send loop ended on cancellation; failures are ignored.
                    if (ws.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        try
                        {
                            await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        catch { }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the outer token ends the loop here; any other
                    // OperationCanceledException falls to the general catch and is retried.
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Deepgram session error for {Speaker} (attempt {Attempt})", speaker, attempt);
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Checked before end of audio, so an Error frame always stops reconnects, even
                // while audio is still flowing.
                if (fatalError is not null)
                {
                    _logger.LogError(
                        "Deepgram rejected the {Speaker} stream permanently; not reconnecting: {Description}",
                        speaker, fatalError);
                    return;
                }
                // Audio has ended and CloseStream was sent, so there is nothing left to reconnect
                // for.
                if (audio.Completion.IsCompleted)
                {
                    break;
                }

                // A session that actually produced a result before it failed earns a fresh backoff window —
                // the N-attempt give-up below is about a *continuous* outage, not accumulated lifetime
                // reconnects across separate, independently-recovered blips minutes/hours apart.
                if (producedThisRun)
                {
                    // A session that produced a transcript starts a new outage count, so blips
                    // hours apart never add up to the give-up threshold.
                    attempt = 0;
                    announcedGiveUp = false;
                }
                // Example: the first failure makes attempt 1 and waits about 1s. The seventh makes
                // it 7, which is above 6, so it stays at 7, the one-time error is published, and
                // every later wait is about 10s.
                attempt++;
                // Keep retrying forever, but stop spamming the status line after the first "unavailable"
                // announcement — Deepgram may come back minutes later.
                if (attempt > MaxReconnectAttempts)
                {
                    attempt = MaxReconnectAttempts + 1;
                    if (!announcedGiveUp)
                    {
                        announcedGiveUp = true;
                        _logger.LogError(
                            "Deepgram unavailable for {Speaker} after {Attempts} reconnect attempts; retrying in the background",
                            speaker, MaxReconnectAttempts);
                        _bus.Publish(new StatusEvent(
                            Source: "stt",
                            Level: StatusLevel.Error,
                            Message: $"{speaker} transcription unavailable — retrying in the background",
                            MessageKey: "Status_SttReconnectFailed"));
                    }
                }
                else
                {
                    // Published on each failure up to MaxReconnectAttempts.
                    _bus.Publish(new StatusEvent(
                        Source: "stt",
                        Level: StatusLevel.Warning,
                        Message: $"{speaker} transcription reconnecting…",
                        MessageKey: "Status_SttReconnecting"));
                }
                try
                {
                    // The wait is the jittered backoff; cancelling the outer token during it ends
                    // the loop through the return below.
                    await Task.Delay(ApplyJitter(BackoffFor(attempt)), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // Completing here on every exit path is what lets StreamAsync's read loop finish.
            _ = results.TryComplete();
        }
    }

    // A ±20% multiplier around the base backoff, so reconnects don't all fire at exactly the same instant.
    private static TimeSpan ApplyJitter(TimeSpan baseDelay)
    {
        // The factor lies in [0.8, 1.2), so a 4s base delay becomes somewhere between 3.2s and
        // just under 4.8s.
        var factor = 0.8 + Random.Shared.NextDouble() * 0.4;
        return baseDelay * factor;
    }

    /// <summary>
    /// Sends each frame's PCM as one binary message, sends KeepAlive after 5s of silence, and sends
    /// CloseStream once the audio channel is completed and drained. It stops when the token is
    /// cancelled or the socket leaves the Open state.
    /// </summary>
    private async Task SendLoopAsync(
        System.Net.WebSockets.ClientWebSocket ws,
        System.Threading.Channels.ChannelReader<AudioFrame> audio,
        CancellationToken ct)
    {
        try
        {
            // A pending wait is kept across iterations, so a keep-alive that wins the race does
            // not cause a second WaitToReadAsync to be started.
            Task<bool>? readTask = null;
            while (!ct.IsCancellationRequested && ws.State == System.Net.WebSockets.WebSocketState.Open)
            {
                // A new delay source each pass lets the losing delay be cancelled as soon as audio
                // is ready.
                using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readTask ??= audio.WaitToReadAsync(ct).AsTask();
                var delayTask = Task.Delay(KeepAliveIntervalMs, delayCts.Token);
                var winner = await Task.WhenAny(readTask, delayTask).ConfigureAwait(false);
                if (winner == readTask)
                {
                    delayCts.Cancel();
                    var hasMore = await readTask.ConfigureAwait(false);
                    readTask = null;
                    // False means the channel is completed and empty; CloseStream asks the service
                    // to flush, and the session loop then waits for the receive loop to see the
                    // close.
                    if (!hasMore)
                    {
                        if (ws.State == System.Net.WebSockets.WebSocketState.Open)
                        {
                            var close = Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}");
                            try
                            {
                                await ws.SendAsync(close, System.Net.WebSockets.WebSocketMessageType.Text, endOfMessage: true, ct)
                                    .ConfigureAwait(false);
                            }
                            catch { }
                        }
                        return;
                    }
                    // Drains every buffered frame per wake-up, so a burst goes out without waiting
                    // on the keep-alive race.
                    while (audio.TryRead(out var frame))
                    {
                        // Frames not yet read stay in the shared channel for the next connection.
                        if (ws.State != System.Net.WebSockets.WebSocketState.Open)
                        {
                            return;
                        }
                        await ws.SendAsync(frame.Pcm, System.Net.WebSockets.WebSocketMessageType.Binary, endOfMessage: true, ct)
                            .ConfigureAwait(false);
                    }
                }
                else
                {
                    if (ws.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        var keepAlive = Encoding.UTF8.GetBytes("{\"type\":\"KeepAlive\"}");
                        await ws.SendAsync(keepAlive, System.Net.WebSockets.WebSocketMessageType.Text, endOfMessage: true, ct)
                            .ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other send error is logged; the send task then completes, and the session loop
            // cancels the receive loop.
            _logger.LogWarning(ex, "Deepgram send loop error");
        }
    }

    private async Task ReceiveLoopAsync(
        System.Net.WebSockets.ClientWebSocket ws,
        System.Threading.Channels.ChannelWriter<TranscriptEvent> writer,
        Speaker speaker,
        string requestedLanguage,
        Action onResult,
        Action<string> onFatal,
        CancellationToken ct)
    {
        // A 16 KB receive buffer is reused; longer messages are assembled chunk by chunk in the
        // MemoryStream.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (ws.State == System.Net.WebSockets.WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Resetting the length reuses the same stream for each message.
                message.SetLength(0);
                System.Net.WebSockets.WebSocketReceiveResult chunk;
                do
                {
                    chunk = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (chunk.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        _logger.LogInformation(
                            "Deepgram WS closed: {Status} {Description}",
                            chunk.CloseStatus, chunk.CloseStatusDescription);
                        // A Close frame ends the loop; the session loop then decides whether to
                        // reconnect.
                        return;
                    }
                    message.Write(buffer, 0, chunk.Count);
                }
                while (!chunk.EndOfMessage);

                // Zero-length text is skipped instead of being passed to the JSON parser.
                if (message.Length == 0)
                {
                    continue;
                }

                // GetBuffer avoids a copy; the explicit length excludes unused capacity past the
                // message.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                DeepgramResultMessage? msg;
                try
                {
                    msg = JsonSerializer.Deserialize<DeepgramResultMessage>(json);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Deepgram JSON parse failed: {Json}", json);
                    // A malformed message is logged with its text and skipped, leaving the
                    // connection up.
                    continue;
                }

                if (msg is null)
                {
                    continue;
                }

                // An `Error` frame is Deepgram's definitive statement about the stream: it is surfaced as its
                // own StatusEvent and treated as fatal rather than retried.
                if (msg.Type == "Error")
                {
                    _logger.LogError(
                        "Deepgram error frame for {Speaker}: {Variant} {Description}",
                        speaker, msg.Variant, msg.Description);
                    _bus.Publish(new StatusEvent(
                        Source: "stt",
                        Level: StatusLevel.Error,
                        Message: $"{speaker} transcription rejected: {msg.Description}",
                        MessageKey: "Status_SttRejected"));
                    // Records the fatal description for the session loop; returning ends this
                    // session, and no reconnect follows.
                    onFatal(msg.Description ?? "unspecified rejection");
                    return;
                }

                // Any message type other than Error and Results is ignored.
                if (msg.Type != "Results")
                {
                    continue;
                }

                // Only the first alternative is used; an empty or whitespace transcript is skipped
                // and does not count as a result for backoff.
                var alt = msg.Channel?.Alternatives?.FirstOrDefault();
                if (alt is null || string.IsNullOrWhiteSpace(alt.Transcript))
                {
                    continue;
                }

                // LanguageDetected falls back to the language sent in the URL, e.g. "multi".
                // StartedAt converts Deepgram's start time, given in seconds.
                var evt = new TranscriptEvent(
                    Text: alt.Transcript,
                    IsFinal: msg.IsFinal,
                    SpeechFinal: msg.SpeechFinal,
                    LanguageDetected: msg.Channel?.DetectedLanguage ?? requestedLanguage,
                    StartedAt: TimeSpan.FromSeconds(msg.Start),
                    Speaker: speaker);
                // Marks this connection as productive before the event is handed on, so the
                // session loop resets its backoff if the session later fails.
                onResult();
                // The writer is unbounded, so this fails only once the channel has been completed.
                _ = writer.TryWrite(evt);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The error is logged and the receive task completes, which makes the session loop
            // cancel the send loop and reconnect.
            _logger.LogWarning(ex, "Deepgram receive loop error");
        }
    }
}

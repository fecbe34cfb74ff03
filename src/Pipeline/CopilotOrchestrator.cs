using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Audio;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Llm;
using InterviewCopilot.Core.Profiles;
using InterviewCopilot.Core.Screenshots;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Sync;

namespace InterviewCopilot.Core.Pipeline;

public sealed class CopilotOrchestrator : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Transcript older than 60 seconds drops out of the window, so back-fill never reaches further
    /// back than that.
    /// </summary>
    private readonly TranscriptRingBuffer _ring = new(TimeSpan.FromSeconds(60));
    private readonly PreemptibleCts _llmCts = new();
    // Holds the pending auto-trigger's own CTS so a dead-air final can supersede a
    // still-debouncing trigger immediately instead of queueing behind it.
    private readonly PreemptibleCts _autoTrigger = new();
    // Strict watermark: everything whose arrival is at or before this has already
    // been answered, so a follow-up trigger back-fills only what came after it — regardless of
    // question count.
    private DateTime _answeredUpToUtc = DateTime.MinValue;
    // The *previous* answer's watermark, so Regenerate re-derives from the turn that question
    // was actually asked in instead of back-filling the entire post-answer window.
    private DateTime _previousAnsweredUpToUtc = DateTime.MinValue;
    // Screenshot ids a committed answer has actually consumed, so that answer's own
    // screenshots are removed even when a fresh screenshot leaves the transcript watermark alone.
    private IReadOnlyList<Guid> _consumedScreenshotIds = [];
    private readonly object _watermarkGate = new();
    /// <summary>
    /// This single permit serialises Pause, Resume and the language restart, so only one of them
    /// changes the pumps or State at a time.
    /// </summary>
    private readonly SemaphoreSlim _sttGate = new(1, 1);
    // The final assistant answer for the current question group.
    private string? _lastAnswer;
    /// <summary>
    /// This is how long the interviewer must stay silent after a final before an auto-trigger
    /// fires.
    /// </summary>
    private const int AutoTriggerDebounceMs = 3000;

    private readonly IEventBus _bus;
    private readonly ISpeechToText _stt;
    private readonly ILanguageModel _llm;
    private readonly LoopbackCaptureService _loopback;
    private readonly MicrophoneCaptureService _microphone;
    private readonly IProfileService _profiles;
    private readonly IProfileStore _profileStore;
    private readonly IConversationLog _conversationLog;
    private readonly IScreenCaptureService _screenCapture;
    private readonly ScreenshotQueue _screenshots;
    private readonly IIdentityState _identity;
    private readonly IDataOwnerProvider _owner;
    private readonly IProfileSync _sync;
    private readonly ISessionSync _sessionSync;
    private readonly BackendOptions _backend;
    private readonly ILogger<CopilotOrchestrator> _logger;

    private CancellationTokenSource? _runCts;
    private bool _disposed;
    private CancellationTokenSource? _sttCts;
    private Task? _hotkeyLoop;
    private Task? _interviewerLoop;
    private Task? _userLoop;
    private Task? _profileLoop;

    // Language last used to open Deepgram. Only written in StartAsync and inside
    // RestartSttPumpsAsync, which is itself serialised by _sttGate.
    private string _currentListenLang = "en";
    private bool _currentMultiLang;

    // Current capture state; the orchestrator starts paused.
    public CaptureState State { get; private set; } = CaptureState.Paused;

    // Set on a successful Start and cleared again when a session is ended, so downstream
    // "from scratch" decisions key off this, not off State.
    public bool HasEverResumed { get; private set; }

    private readonly SemaphoreSlim _sessionLogGate = new(1, 1);
    private string? _sessionId;
    private DateTimeOffset _sessionStartedAt;
    private bool _sessionLogStarted;

    public CopilotOrchestrator(
        IEventBus bus,
        ISpeechToText stt,
        ILanguageModel llm,
        LoopbackCaptureService loopback,
        MicrophoneCaptureService microphone,
        IProfileService profiles,
        IProfileStore profileStore,
        IConversationLog conversationLog,
        IScreenCaptureService screenCapture,
        ScreenshotQueue screenshots,
        IIdentityState identity,
        IDataOwnerProvider owner,
        IProfileSync sync,
        ISessionSync sessionSync,
        Microsoft.Extensions.Options.IOptions<BackendOptions> backendOptions,
        ILogger<CopilotOrchestrator> logger)
    {
        _bus = bus;
        _stt = stt;
        _llm = llm;
        _loopback = loopback;
        _microphone = microphone;
        _profiles = profiles;
        _profileStore = profileStore;
        _conversationLog = conversationLog;
        _screenCapture = screenCapture;
        _screenshots = screenshots;
        _identity = identity;
        _owner = owner;
        _sync = sync;
        _sessionSync = sessionSync;
        _backend = backendOptions.Value;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _runCts = new CancellationTokenSource();

        _currentListenLang = LanguageCatalog.ValidateForDeepgram(_profiles.Active?.ListenLanguage, out _);

        _currentMultiLang = _profiles.Active?.MultiLanguage ?? false;
        _owner.Changed += OnDataOwnerChanged;

        // Hotkey and profile pumps run for the whole process lifetime. The STT pumps do not:
        // they need microphone + system-audio capture and would otherwise keep two Deepgram
        // streams open (wasting paid transcription) and self-trigger LLM generations from
        // ambient noise. They start/stop with the Capture pause toggle in the UI.
        _hotkeyLoop = Task.Run(() => HotkeyPumpAsync(_runCts.Token), CancellationToken.None);
        _profileLoop = Task.Run(() => ProfileChangePumpAsync(_runCts.Token), CancellationToken.None);

        _bus.Publish(new CaptureStateChangedEvent(CaptureState.Paused));
        _logger.LogInformation("CopilotOrchestrator started in paused state (lang={Lang}); awaiting Start", _currentListenLang);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _owner.Changed -= OnDataOwnerChanged;
        // The owner handler is unhooked first, then every token is cancelled before anything is
        // awaited, so no loop waits on one that is still running.
        _runCts?.Cancel();
        _sttCts?.Cancel();
        _llmCts.CancelCurrent();
        _autoTrigger.CancelCurrent();

        // Loop failures are ignored here because shutdown has to finish whatever state each loop
        // ended in.
        foreach (var loop in new[] { _interviewerLoop, _userLoop, _hotkeyLoop, _profileLoop })
        {
            if (loop is null) continue;
            try { await loop.ConfigureAwait(false); }
            catch { /* shutdown path */ }
        }
    }

    // Holds _sttGate. Creates the STT CTS + both pump tasks, assigning each Task to its own
    // field. It MUST NOT set State or publish a state event; the caller (Resume) does both
    // after this returns.
    private async Task StartSttPumpsAsync()
    {
        // Before StartAsync, or after a stop, there is no run token to link to, so no pumps are
        // started.
        if (_runCts is null) return;

        // AwaitSttPumpsAsync is the only place these fields are reset to null, so a
        // non-null value here means a previous pump session was torn down without
        // being awaited. Two live pump sets against the same capture source would throw.
        if (_interviewerLoop is not null || _userLoop is not null)
        {
            _logger.LogWarning("STT pumps were still running when a start was requested; stopping them first");
            _sttCts?.Cancel();
            await AwaitSttPumpsAsync().ConfigureAwait(false);
        }

        // The old source is disposed only after its pumps have been awaited or were never started.
        // The new one is linked to the run token, so StopAsync's single cancel also stops capture.
        _sttCts?.Dispose();
        _sttCts = CancellationTokenSource.CreateLinkedTokenSource(_runCts.Token);
        var token = _sttCts.Token;

        _interviewerLoop = Task.Run(
            () => SttPumpAsync(_loopback, Speaker.Interviewer, token),
            CancellationToken.None);
        _userLoop = Task.Run(
            () => SttPumpAsync(_microphone, Speaker.User, token),
            CancellationToken.None);
    }

    // Holds _sttGate. Waits for the cancelled STT pumps to exit so their Deepgram
    // sockets, accumulated transcript and listeners are released before anything
    // replaces that STT lifecycle.
    private async Task AwaitSttPumpsAsync()
    {
        foreach (var loop in new[] { _interviewerLoop, _userLoop })
        {
            if (loop is null) continue;
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex) { _logger.LogWarning(ex, "STT pump faulted while stopping"); }
        }
        _interviewerLoop = null;
        _userLoop = null;
    }

    // Cancel and await the running pumps, then open a fresh set with the new language.
    // BOTH Task references are replaced — overwriting only one would leave a running pump
    // unreachable from StopAsync.
    private async Task RestartSttPumpsAsync(string newLang)
    {
        await _sttGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The language is recorded even while paused, so the next Resume opens its streams
            // with it.
            _currentListenLang = newLang;

            // While paused there is no Deepgram stream to reconnect; the pumps pick up the
            // new language when the user presses Start.
            if (State == CaptureState.Paused)
            {
                _logger.LogInformation("STT language changed while paused: language={Lang}; pumps start on resume", newLang);
                return;
            }

            _sttCts?.Cancel();
            await AwaitSttPumpsAsync().ConfigureAwait(false);

            _logger.LogInformation("STT reconnect: language={Lang}", newLang);
            await StartSttPumpsAsync().ConfigureAwait(false);
        }
        finally
        {
            _sttGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal calls run StopAsync only once.
        if (_disposed) return;
        _disposed = true;
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _runCts?.Dispose();
    }

    private async Task SttPumpAsync(IAudioCaptureSource source, Speaker speaker, CancellationToken ct)
    {
        var multiLang = _profiles.Active?.MultiLanguage ?? false;
        // The options are fixed when the pump opens. A language or multi-language change only
        // takes effect through a pump restart, which is why ProfileChangePumpAsync restarts both
        // pumps. The multi-language flag is read from the active profile at this moment.
        var options = new SttOptions(_currentListenLang, multiLang, EndpointingMs: 300, Speaker: speaker);
        try
        {
            await foreach (var transcript in _stt.StreamAsync(source.Frames(ct), options, ct).ConfigureAwait(false))
            {
                _ring.Add(transcript);
                _bus.Publish(transcript);
                // Interim transcripts still go into the ring buffer and out on the bus, but only
                // non-blank finals reach the conversation log.
                if (transcript.IsFinal && !string.IsNullOrWhiteSpace(transcript.Text))
                    await LogTurnIfEnabledAsync(speaker.ToString(), transcript.Text, null, ct).ConfigureAwait(false);
                // Question-driven triggering: a dead-air final from the interviewer
                // may hold the question to answer — question-shaped or not. Debounce, then go
                // through the normal trigger path; a generation already running is fine, because
                // the watermark means this back-fills only what arrived after the last answer.
                if (transcript.SpeechFinal && speaker == Speaker.Interviewer)
                    if (_profiles.Active?.AutoTrigger ?? false) ScheduleAutoTrigger(ct);
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "STT pump failed for {Speaker}", speaker);
            _bus.Publish(new StatusEvent("stt", StatusLevel.Error, $"{speaker} STT error: {ex.Message}", null));
        }
    }

    private async Task HotkeyPumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var evt in _bus.Subscribe<HotkeyEvent>(ct).ConfigureAwait(false))
            {
                try
                {
                    await DispatchHotkeyAsync(evt.Action, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Hotkey action {Action} failed", evt.Action);
                    _bus.Publish(new StatusEvent("hotkeys", StatusLevel.Warning, $"{evt.Action} did not complete: {ex.Message}", null));
                }
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
    }

    private async Task DispatchHotkeyAsync(HotkeyAction action, CancellationToken ct)
    {
        switch (action)
        {
            case HotkeyAction.Trigger:
                // Triggers run off the dispatch loop, so a Cancel hotkey pressed during a long
                // generation is handled immediately.
                RunTriggerInBackground(ct);
                break;
            case HotkeyAction.Regenerate:
                RunTriggerInBackground(ct, isRegenerate: true);
                break;
            case HotkeyAction.Cancel:
                _llmCts.CancelCurrent();
                _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Generation cancelled", null));
                break;
            case HotkeyAction.Clear:
                // All three are cleared together. Resetting the watermark while leaving the
                // buffer, or the reverse, would make the next trigger back-fill from a boundary
                // that no longer matches the transcript.
                _ring.Clear();
                _screenshots.Clear();
                ResetAnsweredWatermark();
                _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Transcript window cleared", null));
                break;
            case HotkeyAction.Screenshot:
                // Backgrounded for the same reason a trigger is: blocking the single
                // hotkey-dispatch loop through a capture stops processing every other hotkey
                // in the meantime.
                _ = Task.Run(async () =>
                {
                    try { await CaptureScreenshotAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { _logger.LogError(ex, "Screenshot capture failed"); }
                }, CancellationToken.None);
                break;
            case HotkeyAction.CycleProfile:
                // The running answer was built from the old profile's prompt and model, so it is
                // stopped before switching.
                _llmCts.CancelCurrent();
                await _profiles.CycleActiveAsync(ct).ConfigureAwait(false);
                break;
            case HotkeyAction.CycleMode:
                _llmCts.CancelCurrent();
                // The new system prompt starts fresh: the prior answer belongs to the old mode.
                lock (_watermarkGate) { _lastAnswer = null; }
                await _profiles.CycleModeAsync(ct).ConfigureAwait(false);
                break;
            case HotkeyAction.CycleVerbosity:
                _llmCts.CancelCurrent();
                await _profiles.CycleVerbosityAsync(ct).ConfigureAwait(false);
                break;
            case HotkeyAction.SwapLanguage:
                await SwapLanguageAsync(ct).ConfigureAwait(false);
                break;
            case HotkeyAction.PauseResume:
                await TogglePauseResumeAsync(ct).ConfigureAwait(false);
                break;
            case HotkeyAction.Exit:
            case HotkeyAction.ClickThrough:
            case HotkeyAction.PositionTopRight:
            case HotkeyAction.PositionBottomRight:
            case HotkeyAction.PositionLeft:
                // Handled in UI / display, not orchestrator.
                break;
        }
    }

    private void RunTriggerInBackground(CancellationToken ct, bool isRegenerate = false)
    {
        _ = Task.Run(async () =>
        {
            try { await TriggerAsync(ct, isRegenerate).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.LogError(ex, "Trigger task failed"); }
        }, CancellationToken.None);
    }

    // A cleared transcript window must reset watermarks too — otherwise a new question
    // after a Clear would back-fill the stale boundary and pull in old turns.
    private void ResetAnsweredWatermark()
    {
        lock (_watermarkGate)
        {
            _answeredUpToUtc = DateTime.MinValue;
            _previousAnsweredUpToUtc = DateTime.MinValue;
            _consumedScreenshotIds = [];
            _lastAnswer = null;
        }
    }

    // Toggles the capture pause: PauseAsync drains STT and cancels generation, ResumeAsync
    // reopens capture.
    private async Task TogglePauseResumeAsync(CancellationToken ct)
    {
        if (State == CaptureState.Capturing) await PauseAsync(ct).ConfigureAwait(false);
        else await ResumeAsync(ct).ConfigureAwait(false);
    }

    // When capture is paused the app must do nothing: pause cancels generation and any pending
    // auto-trigger, stops both audio sources and waits for the STT pumps to exit, after which
    // nothing transcribes, nothing triggers and nothing reconnects.
    public async Task PauseAsync(CancellationToken ct)
    {
        await _sttGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Pause is idempotent. A second pause, for example from EndSessionAsync after a hotkey
            // pause, does nothing.
            if (State == CaptureState.Paused) return;

            _llmCts.CancelCurrent();
            _autoTrigger.CancelCurrent();

            // The token is cancelled first so the pumps see cancellation, and then the sources are
            // stopped so no more frames arrive.
            _sttCts?.Cancel();
            _loopback.Stop();
            _microphone.Stop();

            // Loop to completion before the next pause/resume decision, so a quick resume
            // cannot stack a second STT set on top of one that is still draining.
            await AwaitSttPumpsAsync().ConfigureAwait(false);

            // The state changes only after the pumps have exited, so the Paused state always means
            // no live stream exists.
            State = CaptureState.Paused;
            _bus.Publish(new CaptureStateChangedEvent(CaptureState.Paused));
            _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Capture paused", MessageKey: "Status_CapturePaused"));
            _logger.LogInformation("Capture paused");
        }
        finally
        {
            _sttGate.Release();
        }
    }

    // PauseAsync keeps the transcript buffer on purpose so a resume carries context, and
    // "Clear" only empties it without ending anything. This is the explicit way to end a
    // session: it pauses, drops transcript/screenshots/watermarks, and says so. Start then
    // runs from scratch.
    public async Task EndSessionAsync(CancellationToken ct)
    {
        // Pausing first means no pump can add transcript after the buffer is cleared below.
        if (State == CaptureState.Capturing)
            await PauseAsync(ct).ConfigureAwait(false);

        _ring.Clear();
        _screenshots.Clear();
        ResetAnsweredWatermark();
        // Cleared so later logic treats the next Start as a fresh session.
        HasEverResumed = false;

        // The finished session goes straight up — its final duration is known now.
        // Fire-and-forget; ending a session must not wait on the network.
        if (_sessionId is { } finishedSessionId)
            QueueSessionPush(finishedSessionId);

        // The next Start opens a new session.
        _sessionId = null;

        // Tells the window to drop its OWN rendering too — it keeps its own collection of the
        // event stream, which this cannot reach.
        _bus.Publish(new SessionResetEvent());

        // Publish the paused state, as at startup.
        _bus.Publish(new CaptureStateChangedEvent(CaptureState.Paused));
        _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Session ended", MessageKey: "Status_SessionEnded"));

        _logger.LogInformation("Session ended; transcript cleared");
    }

    private async Task CaptureScreenshotAsync(CancellationToken ct)
    {
        var shot = await _screenCapture.CaptureActiveMonitorAsync(ct).ConfigureAwait(false);
        _screenshots.Append(shot);
        // The displayed count is out of 4.
        _bus.Publish(new StatusEvent("screenshot", StatusLevel.Info, $"Screenshot captured ({_screenshots.Count}/{ScreenshotQueue.MaxItems})", MessageKey: "Status_ScreenshotCaptured"));
    }

    // "Start was clicked." Holds _sttGate across the transition and the pump start together
    // so a rapid Resume/Pause pair cannot interleave (pause reads _sttCts inside the same gate).
    public async Task ResumeAsync(CancellationToken ct)
    {
        // Relay mode bills a person, not a machine: a capture without an authenticated session
        // has no one to own the usage. Refused here — the one choke point every start path
        // (the Start button, the hotkey) goes through — so an unauthenticated Relay capture
        // cannot exist however it was requested. BYOK has no account at all and is unaffected.
        if (_backend.Mode == BackendMode.Relay && !_identity.IsSignedIn)
        {
            _logger.LogInformation("Start blocked — not signed in; sign-in required");
            _bus.Publish(new StatusEvent("auth", StatusLevel.Warning, "Sign in to start your interview", MessageKey: "Status_SignInRequired"));
            return;
        }

        await _sttGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The check is made inside the gate, so two concurrent Start requests open only one
            // set of pumps.
            if (State == CaptureState.Capturing) return;

            if (_runCts is null || _runCts.IsCancellationRequested)
            {
                // Resume before StartAsync must not wedge a live pump binding on a
                // disposed token.
                _logger.LogWarning("ResumeAsync called before StartAsync — ignoring");
                return;
            }

            // The session exists before the first frame, so the very first final transcript
            // already has a session id to log under.
            await EnsureSessionStartedAsync(ct).ConfigureAwait(false);

            _loopback.Start();
            _microphone.Start();
            await StartSttPumpsAsync().ConfigureAwait(false);

            // Capturing is published only after both pumps are running. A failure in starting them
            // leaves the state Paused.
            State = CaptureState.Capturing;
            HasEverResumed = true;
            _bus.Publish(new CaptureStateChangedEvent(CaptureState.Capturing));
            _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Capture resumed", MessageKey: "Status_CaptureResumed"));
            _logger.LogInformation("Capture resumed");
        }
        finally
        {
            _sttGate.Release();
        }
    }

    private async Task SwapLanguageAsync(CancellationToken ct)
    {
        var active = _profiles.Active;
        if (active is null)
        {
            _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Warning, "No active profile — cannot swap language", MessageKey: "Status_NoProfile"));
            return;
        }

        // EN <-> UK. When the active profile answers in English the next language is
        // Ukrainian; otherwise we switch to English.
        var next = string.Equals(active.RespondLanguage, "en", StringComparison.OrdinalIgnoreCase)
            ? "uk"
            : "en";

        // A hotkey is a profile *preference*, not a new profile — do NOT clone it.
        // Edit the active profile in place, keep its id, persist it, and republish.
        var updated = active with
        {
            ListenLanguage = next,
            RespondLanguage = next,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // The profile is saved before the refresh so the refresh reads the new language, and the
        // push runs last so it uploads what was saved.
        await _profileStore.SaveAsync(_owner.Current, updated, ct).ConfigureAwait(false);
        await _profiles.RefreshActiveAsync(ct).ConfigureAwait(false);
        QueueProfilePush(updated.Id);

        _logger.LogInformation("Session language swapped to {Language}", next);
        _bus.Publish(new StatusEvent(
            "orchestrator",
            StatusLevel.Info,
            "Session language → " + LanguageCatalog.DisplayName(next),
            MessageKey: "Status_LanguageSwapped"));
    }

    // The hotkey path reaches this with no HTTP request behind it. Fire-and-forget: swapping a
    // language while a paid call sits on the backend timeout must not block the hotkey loop.
    private void QueueProfilePush(string profileId)
    {
        var user = _owner.Current; // captured now, not when the detached task runs
        _ = Task.Run(async () =>
        {
            try { await _sync.PushAsync(user, profileId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Background push of profile {Id} failed", profileId); }
        });
    }

    private void QueueSessionPush(string sessionId)
    {
        var user = _owner.Current; // captured now, not when the detached task runs
        _ = Task.Run(async () =>
        {
            // The end time is stamped before the upload so the uploaded copy carries it. Each step
            // fails on its own, and a failed stamp still lets the upload run.
            try { await _conversationLog.NoteActivityAsync(user, sessionId, DateTimeOffset.UtcNow, false, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not stamp the end time on session {Id}", sessionId); }

            try { await _sessionSync.PushAsync(user, sessionId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Background upload of session {Id} failed", sessionId); }
        });
    }

    private async Task ProfileChangePumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var evt in _bus.Subscribe<ActiveProfileChangedEvent>(ct).ConfigureAwait(false))
            {
                // The language is normalised before the comparison, so a profile change that
                // resolves to the same language and multi-language setting leaves the live streams
                // alone. A change in the multi-language flag by itself still forces a restart.
                var next = LanguageCatalog.ValidateForDeepgram(evt.ListenLanguage, out _);
                var nextMulti = _profiles.Active?.MultiLanguage ?? false;

                if (string.Equals(next, _currentListenLang, StringComparison.OrdinalIgnoreCase)
                    && nextMulti == _currentMultiLang)
                    continue;

                // This is recorded before the restart so the next profile event compares against
                // the new value.
                _currentMultiLang = nextMulti;
                await RestartSttPumpsAsync(next).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
    }

    private void ScheduleAutoTrigger(CancellationToken ct)
    {
        // Link the outer token with a fresh CTS this trigger owns, and publish it *before* the
        // delay starts so a newer dead-air final can cancel the pending Delay directly. Without
        // this, two finals in quick succession each delayed on their own timer and then queued
        // behind the in-flight generation.
        var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The new source is published before the task runs, so a dead-air final arriving within
        // the 3000 ms window cancels this Delay and starts its own.
        _autoTrigger.Swap(delayCts);

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(AutoTriggerDebounceMs, delayCts.Token).ConfigureAwait(false);
                _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Info, "Auto-trigger fired", MessageKey: "Status_AutoTrigger"));
                // The outer token is passed here, not delayCts. Once the debounce has elapsed,
                // cancelling the auto-trigger no longer reaches this generation; only the
                // generation's own source in _llmCts stops it.
                await TriggerAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _logger.LogError(ex, "Auto-trigger failed"); }
            finally { _autoTrigger.Retire(delayCts); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// A superseded or cancelled generation must be announced, not silent —
    /// both trigger supersession and a cancelled stream use this.
    /// </summary>
    private void PublishGenerationCancelled()
    {
        _bus.Publish(new StatusEvent("llm", StatusLevel.Info, "Generation cancelled", MessageKey: "Status_LlmCancelled"));
    }

    private async Task TriggerAsync(CancellationToken outerCt, bool isRegenerate = false)
    {
        // A paused app never calls out on its own. (Auto-trigger is cancelled on Pause too, but
        // a generation already past its Delay and a manual trigger both still need this gate.)
        if (State == CaptureState.Paused)
        {
            // The message depends on whether anything has ever been transcribed. An empty buffer
            // means capture was never started; a non-empty one means it was paused.
            _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Warning,
                _ring.SnapshotDialogue().Length == 0 ? "Click Start to begin capture" : "Capture paused — resume to trigger",
                MessageKey: "Status_TriggerWhilePaused"));
            return;
        }

        // A manual trigger must not leave an already-armed auto-trigger to fire a
        // second, overlapping LLM request a few seconds later.
        _autoTrigger.CancelCurrent();

        var llmCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        // Swap returns the displaced source (null when this is the first generation), so the
        // supersession check lives in one place instead of comparing the stored field again.
        var previous = _llmCts.Swap(llmCts);
        try
        {
            if (previous is not null) PublishGenerationCancelled();

            await RunGenerationAsync(llmCts, outerCt, isRegenerate).ConfigureAwait(false);
        }
        finally
        {
            // Retire is given this generation's own source, whether it completed, was cancelled or
            // failed.
            _llmCts.Retire(llmCts);
        }
    }

    private async Task RunGenerationAsync(CancellationTokenSource llmCts, CancellationToken outerCt, bool isRegenerate)
    {
        // Snapshot BEFORE generation so turns arriving mid-generation aren't silently swallowed.
        // Back-fill exactly since the last watermark — no question counting.
        DateTime since;
        lock (_watermarkGate)
            since = isRegenerate ? _previousAnsweredUpToUtc : _answeredUpToUtc;

        var mode = _profiles.Active?.InterviewMode;
        // Drop the screenshots the last committed answer consumed. Regenerate answers again
        // from them, and coding mode keeps building on them.
        var isCodingMode = string.Equals(mode, PromptTemplates.CodingMode, StringComparison.Ordinal);
        // Regenerate must keep the screenshots the last answer used, because it answers from them
        // again. Coding mode keeps them so later answers can build on them.
        if (!isRegenerate && !isCodingMode)
        {
            IReadOnlyList<Guid> consumedThisGeneration;
            // The consumed ids are taken and emptied under one lock, so when two triggers overlap
            // only one of them removes that answer's screenshots.
            lock (_watermarkGate)
            {
                consumedThisGeneration = _consumedScreenshotIds;
                _consumedScreenshotIds = [];
            }
            if (consumedThisGeneration.Count > 0)
                _screenshots.RemoveRange(consumedThisGeneration);
        }

        var snapshot = _ring.SnapshotDialogue(since);
        var allScreenshots = _screenshots.Snapshot();
        // When nothing has been heard and no screenshot is queued, no model call is made at all.
        if (!snapshot.HasEarlier && !snapshot.HasFresh && allScreenshots.Count == 0)
        {
            _bus.Publish(new StatusEvent("orchestrator", StatusLevel.Warning, "No transcript or screenshot — nothing to send", null));
            return;
        }

        // Each screenshot is sent as base64 PNG together with its size and token estimate. Passing
        // null rather than an empty list means no images are sent.
        var images = allScreenshots.Count == 0
            ? null
            : allScreenshots.Select(s => new LlmImage(
                "image/png",
                Convert.ToBase64String(s.PngBytes),
                s.Width,
                s.Height,
                s.EstimatedTokens)).ToList();

        // Only coding mode threads the most recent committed answer back into the prompt;
        // in other modes each question is answered from scratch.
        string? previousAnswer = null;
        if (isCodingMode)
        {
            lock (_watermarkGate)
                previousAnswer = _lastAnswer;
        }

        var userPrompt = PromptTemplates.BuildTranscriptUserPrompt(
            snapshot.Earlier,
            snapshot.HasEarlier,
            snapshot.Fresh,
            snapshot.HasFresh,
            images?.Count ?? 0,
            previousAnswer);

        var systemPrompt = _profiles.ActivePrompt?.Text ?? PromptTemplates.FallbackSystemPrompt();
        // PromptTemplates owns the mode -> model and mode -> thinking mapping.
        var modeModel = PromptTemplates.ModelForMode(
            mode,
            _profiles.Active?.Model ?? "claude-sonnet-5-5");
        var thinking = PromptTemplates.UsesThinking(mode);
        var maxTokens = PromptTemplates.MaxTokensFor(mode, _profiles.Active?.Verbosity)
            // Thinking adds its output to the SAME account as max_tokens, so it gets extra
            // headroom. Off: exactly the base allowance.
            + (thinking ? 8192 : 0);
        var request = new LlmRequest(
            Model: modeModel,
            SystemPrompt: systemPrompt,
            UserPrompt: userPrompt,
            MaxTokens: maxTokens,
            EnablePromptCache: true,
            Images: images,
            FallbackModel: _profiles.Active?.FallbackModel,
            EnableThinking: thinking,
            Effort: PromptTemplates.EffortForMode(mode));

        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool first = false;
        var builder = new System.Text.StringBuilder();
        decimal lastCost = 0m;
        bool sawStop = false;
        // The stopwatch measures the time from sending the request to the first non-empty delta.
        try
        {
            await foreach (var evt in _llm.StreamAsync(request, llmCts.Token).ConfigureAwait(false))
            {
                if (!first && evt.Delta.Length > 0)
                {
                    _logger.LogInformation("First token in {Ms} ms", sw.ElapsedMilliseconds);
                    first = true;
                }
                if (evt.Delta.Length > 0) builder.Append(evt.Delta);
                // The cost comes only from the final event. sawStop is true only when the stream
                // delivered that final event, so a cancelled or failed stream never counts as a
                // complete answer.
                if (evt.IsFinal) { lastCost = evt.CostUsd; sawStop = true; }
                _bus.Publish(evt);
                // A refusal gets its own status so it is not mistaken for a dropped connection.
                if (evt.IsFinal && evt.StopReason == "refusal")
                    _bus.Publish(new StatusEvent(
                        "llm", StatusLevel.Warning,
                        "Claude declined to answer — press Ctrl+Shift+R to try again",
                        MessageKey: "Status_LlmRefused"));
            }
        }
        catch (OperationCanceledException)
        {
            // A newer trigger or a hotkey cancelled us; announce it only while this generation
            // is still the current one.
            if (_llmCts.IsCurrent(llmCts)) PublishGenerationCancelled();
        }
        catch (LlmRequestException ex)
        {
            // A failed call names its own cause in the status chip rather than one generic
            // "failed - see the log"; a refusal gets its distinct key.
            _logger.LogError(ex, "LLM stream failed");
            string? key = ex.Kind == LlmFailureKind.Refused ? "Status_LlmRefused" : null;
            _bus.Publish(new StatusEvent("llm", StatusLevel.Error, ex.Message, key));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LLM stream failed");
            _bus.Publish(new StatusEvent("llm", StatusLevel.Error, "The answer failed unexpectedly — see the log.", null));
        }

        // Advance the watermark only on a COMPLETE answer. A cancelled or failed
        // generation leaves it untouched, so the turns it never covered still back-fill next time.
        if (sawStop)
        {
            lock (_watermarkGate)
            {
                // A regenerate leaves the previous watermark where it is. Pressing Regenerate
                // repeatedly keeps re-answering the same turn rather than sliding the window
                // forward one answer at a time.
                if (!isRegenerate) _previousAnsweredUpToUtc = _answeredUpToUtc;
                // The watermark only moves forward, and it uses the arrival time captured in the
                // snapshot taken before streaming began. Turns that arrived during the generation
                // therefore stay newer than the watermark and are back-filled by the next trigger.
                if (snapshot.LatestArrivalUtc > _answeredUpToUtc) _answeredUpToUtc = snapshot.LatestArrivalUtc;
                // Record which screenshots THIS answer actually consumed, so the
                // next trigger's removal targets exactly those ids and can never touch a
                // screenshot that arrived mid-generation — regardless of transcript activity.
                if (allScreenshots.Count > 0)
                    _consumedScreenshotIds = allScreenshots.Select(s => s.Id).ToList();

                if (builder.Length > 0) _lastAnswer = builder.ToString();
            }
        }

        // Only a completed, non-empty answer is logged and counted as activity. A refusal with no
        // text, or a cancelled partial answer, leaves no assistant turn.
        if (sawStop && builder.Length > 0)
        {
            await LogTurnIfEnabledAsync(ConversationSpeakers.Assistant, builder.ToString(), lastCost, outerCt).ConfigureAwait(false);
            await NoteAnswerAsync(outerCt).ConfigureAwait(false);
        }
    }

    private void OnDataOwnerChanged(object? sender, EventArgs e)
    {
        // Clearing the id forces EnsureSessionStartedAsync to open a new session on the next
        // capture, so the next owner's turns are never written into the previous owner's session.
        _sessionId = null;
        _sessionLogStarted = false;
        _logger.LogInformation("Data owner changed; the next capture starts a new session");
    }

    private async Task EnsureSessionStartedAsync(CancellationToken ct)
    {
        if (_sessionId is null)
        {
            _sessionStartedAt = DateTimeOffset.UtcNow;
            // The id is the UTC start time as yyyyMMdd-HHmmss, then a dash and the first 8 hex
            // characters of a new GUID, 24 characters in all. The GUID part keeps two sessions
            // started in the same second apart.
            _sessionId = $"{_sessionStartedAt:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
            _sessionLogStarted = false;
        }
        await StartConversationLogAsync(ct).ConfigureAwait(false);
    }

    private async Task StartConversationLogAsync(CancellationToken ct)
    {
        // This is a cheap check before taking the gate. It is repeated inside the gate because two
        // turns can arrive at once.
        if (_sessionLogStarted || _sessionId is null) return;

        await _sessionLogGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_sessionLogStarted) return;
            var sessionId = _sessionId;
            if (sessionId is null) return;
            var profileId = _profiles.Active?.Id ?? "";
            // Owner captured once; every write for this session, and the local file that
            // these calls create now, all belong to the same person.
            var user = _owner.Current;

            // Register the session before opening its file.
            await _sessionSync.TrackAsync(user, sessionId, ct).ConfigureAwait(false);
            await _conversationLog.StartSessionAsync(user, sessionId, profileId, _sessionStartedAt, ct).ConfigureAwait(false);
            // This is set only on success. A failed start is retried by the next logged turn or
            // answer.
            _sessionLogStarted = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A logging failure is only a warning; it never stops capture or answering.
            _logger.LogWarning(ex, "Failed to start conversation log for session {SessionId}", _sessionId);
        }
        finally
        {
            _sessionLogGate.Release();
        }
    }

    private async Task NoteAnswerAsync(CancellationToken ct)
    {
        // Same owner for the log write as for the activity write it feeds below.
        var user = _owner.Current;
        var sessionId = _sessionId;
        // Without an active session, for example after the data owner changed, no activity is
        // recorded.
        if (sessionId is null) return;
        await StartConversationLogAsync(ct).ConfigureAwait(false);
        try
        {
            await _conversationLog.NoteActivityAsync(user, sessionId, DateTimeOffset.UtcNow, true, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to note a completed answer for session {SessionId}", sessionId);
        }
    }

    private async Task LogTurnIfEnabledAsync(string speaker, string text, decimal? costUsd, CancellationToken ct)
    {
        var sessionId = _sessionId;
        // Logging requires LogConversation to be exactly true; a null value or no active profile
        // counts as off.
        if (sessionId is null || _profiles.Active?.LogConversation != true) return;
        await StartConversationLogAsync(ct).ConfigureAwait(false);
        try
        {
            await _conversationLog.AppendTurnAsync(
                _owner.Current,
                sessionId,
                new ConversationTurn(DateTimeOffset.UtcNow, speaker, text, costUsd),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append {Speaker} turn to conversation log", speaker);
        }
    }
}

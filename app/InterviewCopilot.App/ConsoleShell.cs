/*
 * Runs a text front end over the built host. It subscribes printers to bus events, reads commands
 * line by line, and dispatches each one to the orchestrator, the auth service, the sync services
 * or, as a hotkey event, onto the bus. Attach must be called before the host starts and RunAsync
 * after it, as Program does. RunAsync stops the printers once input ends or a closing command
 * arrives. Writes from the printers are serialized by locking on the writer, because each event
 * type prints from its own subscription task.
 */
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Pipeline;
using InterviewCopilot.Core.Sync;
using InterviewCopilot.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace InterviewCopilot.App;

/// <summary>
/// The overlay's part on a console: typed commands stand in for its hotkeys and buttons, and what
/// it would show is printed — final transcripts, streamed answers, status, capture state and the
/// active profile.
/// </summary>
public sealed class ConsoleShell(IHost host, TextWriter output)
{
    /// <summary>
    /// Printed by PrintCommands. Each entry matches a case in RunCommandAsync, while hotkey names
    /// are listed separately from HotkeyBindings.
    /// </summary>
    private static readonly string[] ShellCommands = ["start", "pause", "end", "signin", "signout", "me", "sync", "quit"];

    /// <summary>
    /// Resolved when the shell is constructed, which needs a built host but not a started one.
    /// </summary>
    private readonly IEventBus _bus = host.Services.GetRequiredService<IEventBus>();
    private readonly CopilotOrchestrator _orchestrator = host.Services.GetRequiredService<CopilotOrchestrator>();
    private readonly IAuthService _auth = host.Services.GetRequiredService<IAuthService>();

    /// <summary>
    /// Cancelled at the end of RunAsync to end every Print subscription.
    /// </summary>
    private readonly CancellationTokenSource _printing = new();
    /// <summary>
    /// Empty until Attach runs, so RunAsync without Attach has no printers to wait for.
    /// </summary>
    private Task[] _printers = [];

    /// <summary>Subscribes before the host starts, so what start-up publishes is shown too.</summary>
    public void Attach() => _printers =
    [
        Print<TranscriptEvent>(t => { if (t.IsFinal) output.WriteLine($"[{t.Speaker}] {t.Text}"); }),
        Print<LlmTokenEvent>(t => output.Write(t.IsFinal ? $"\n[answer done, cost ${t.CostUsd:F4}{(t.StopReason is null ? "" : ", " + t.StopReason)}]\n" : t.Delta)),
        Print<StatusEvent>(s => output.WriteLine($"[{s.Level} {s.Source}] {s.Message}")),
        Print<CaptureStateChangedEvent>(c => output.WriteLine($"[capture] {c.State}")),
        Print<ActiveProfileChangedEvent>(p => output.WriteLine(
            $"[profile] {p.ProfileName}: mode {p.InterviewMode}, {p.Verbosity}, listen {p.ListenLanguage}, answer in {p.RespondLanguage}")),
    ];

    public async Task RunAsync(TextReader input, CancellationToken ct)
    {
        output.WriteLine($"Interview Copilot {AppVersion.Informational} — updates: {host.Services.GetRequiredService<IAppUpdateService>().Read().State}");
        PrintCommands();
        // The loop ends on cancellation, at end of input (ReadLineAsync returns null), or when a
        // command returns false.
        while (!ct.IsCancellationRequested && await input.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (!await RunCommandAsync(line.Trim(), ct).ConfigureAwait(false)) break;
        }
        // Cancelling first makes each printer's await foreach throw OperationCanceledException,
        // which Print swallows, so WhenAll completes instead of waiting forever.
        await _printing.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(_printers).ConfigureAwait(false);
    }

    /// <summary>False once the shell should close.</summary>
    private async Task<bool> RunCommandAsync(string command, CancellationToken ct)
    {
        try
        {
            // Commands are matched case-insensitively, so "START" starts capture as well.
            switch (command.ToLowerInvariant())
            {
                // A blank line does nothing and prints no help.
                case "": return true;
                case "start": await _orchestrator.ResumeAsync(ct).ConfigureAwait(false); return true;
                case "pause": await _orchestrator.PauseAsync(ct).ConfigureAwait(false); return true;
                case "end": await _orchestrator.EndSessionAsync(ct).ConfigureAwait(false); return true;
                case "signin": await _auth.SignInAsync(ct).ConfigureAwait(false); return true;
                case "signout": await _auth.SignOutAsync(ct).ConfigureAwait(false); output.WriteLine("[account] signed out"); return true;
                case "me":
                    var me = await _auth.GetMeAsync(ct).ConfigureAwait(false);
                    // When Credits is null, the interpolated amounts format as empty text after
                    // the dollar signs.
                    output.WriteLine(me is null
                        ? "[account] not signed in"
                        : $"[account] {me.Email} ({me.Sub}), tier {me.Tier}, credit ${me.Credits?.Remaining:F2} of ${me.Credits?.Granted:F2}");
                    return true;
                case "sync":
                    // The overlay orb's refresh: one profile pass and one session pass, then its reading.
                    var owner = host.Services.GetRequiredService<IDataOwnerProvider>().Current;
                    await host.Services.GetRequiredService<IProfileSync>().SyncAsync(owner, ct).ConfigureAwait(false);
                    await host.Services.GetRequiredService<ISessionSync>().SyncAsync(owner, ct).ConfigureAwait(false);
                    var status = host.Services.GetRequiredService<ISyncStatus>().Read(owner);
                    output.WriteLine($"[sync] {status.State}, sessions waiting: {status.SessionsWaiting}");
                    return true;
                case "quit": return false;
            }
            // Text that is not a shell command is tried as a HotkeyAction name, ignoring case.
            // Enum.TryParse also accepts numeric strings, so typing a number publishes the hotkey
            // with that value.
            if (Enum.TryParse<HotkeyAction>(command, ignoreCase: true, out var action))
            {
                _bus.Publish(new HotkeyEvent(action));
                // The Exit hotkey is published and then also closes the shell.
                return action != HotkeyAction.Exit;
            }
            output.WriteLine($"Unknown command '{command}'.");
            PrintCommands();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are printed and the shell keeps reading. A
            // cancellation propagates out of RunAsync.
            output.WriteLine($"[error] {command}: {ex.Message}");
        }
        return true;
    }

    private void PrintCommands()
    {
        output.WriteLine("Commands: " + string.Join(", ", ShellCommands));
        output.WriteLine("Hotkeys (type the name):");
        foreach (var binding in HotkeyBindings.Current())
            output.WriteLine($"  {binding.Action,-20} {Chord(binding)}");
    }

    /// <summary>
    /// Builds a chord such as Ctrl+Space for Control with virtual key 0x20. Set modifier flags come
    /// in enum value order, followed by the key name. None is excluded because HasFlag of a zero
    /// flag is true for any value, and NoRepeat is not a key.
    /// </summary>
    private static string Chord(HotkeyBinding binding)
    {
        var keys = Enum.GetValues<HotkeyModifiers>()
            .Where(m => m is not HotkeyModifiers.None and not HotkeyModifiers.NoRepeat && binding.Modifiers.HasFlag(m))
            .Select(m => m == HotkeyModifiers.Control ? "Ctrl" : m.ToString())
            .Append(KeyName(binding.VirtualKey));
        return string.Join("+", keys);
    }

    // Letters and digits are their own virtual-key codes; the rest are named.
    private static string KeyName(uint vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        0x20 => "Space", 0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down",
        0xBB => "=", 0xBC => ",", 0xBD => "-", 0xDB => "[", 0xDD => "]",
        _ => $"0x{vk:X2}",
    };

    /// <summary>
    /// Runs one subscription per event type. Cancelling _printing ends the loop, and the exception
    /// is swallowed so the task completes normally.
    /// </summary>
    private async Task Print<T>(Action<T> print)
    {
        try
        {
            await foreach (var evt in _bus.Subscribe<T>(_printing.Token).ConfigureAwait(false))
                lock (output) print(evt);
        }
        catch (OperationCanceledException)
        {
        }
    }
}

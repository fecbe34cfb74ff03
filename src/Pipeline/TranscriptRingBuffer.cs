using System.Text;
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Pipeline;

/// <summary>
/// The freshness-cut payload for one Smart Cue: what the interviewer said BEFORE the
/// horizon, what they said SINCE, and whether each half has content.
/// <paramref name="LatestArrivalUtc"/> is the newest turn in either bucket — the
/// handle a caller can record as the covered horizon, so only GENUINELY NEW turns
/// (arriving after it) count as fresh next time.
/// </summary>
public sealed record DialogueSnapshot(
    string Earlier,
    string Fresh,
    DateTime LatestArrivalUtc,
    bool HasEarlier,
    bool HasFresh);

/// <summary>
/// Time-windowed transcript: committed final turns are kept in arrival order and trimmed by age,
/// while interim hypotheses sit in a side map, at most one per speaker. All state is guarded by one
/// lock.
/// </summary>
public sealed class TranscriptRingBuffer
{
    private readonly TimeSpan _window;
    private readonly LinkedList<StoredTurn> _items = new();
    private readonly Dictionary<Speaker, StoredTurn> _pendingInterim = new();
    private readonly object _gate = new();

    public TranscriptRingBuffer(TimeSpan window)
    {
        if (window <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(window));
        _window = window;
    }

    public void Add(TranscriptEvent evt)
    {
        Add(evt, DateTime.UtcNow);
    }

    internal void Add(TranscriptEvent evt, DateTime arrivedAtUtc)
    {
        // Empty or whitespace text is dropped before the lock and never replaces or clears a
        // speaker's pending interim.
        if (string.IsNullOrWhiteSpace(evt.Text)) return;

        lock (_gate)
        {
            if (evt.IsFinal)
            {
                _items.AddLast(new StoredTurn(arrivedAtUtc, evt));
                // A final utterance supersedes the speaker's unfinished interim.
                _pendingInterim.Remove(evt.Speaker);
                // Trims against the new turn's arrival time, not the clock, so turns added with
                // past timestamps are trimmed relative to each other.
                Trim(arrivedAtUtc);
                return;
            }

            // Interim (non-final) hypotheses are for live display only: keep only the
            // latest one per speaker and KEEP it OUT of `_items` until Deepgram commits
            // it as final.
            _pendingInterim[evt.Speaker] = new StoredTurn(arrivedAtUtc, evt);
        }
    }

    /// <summary>
    /// Recent turns as display-text only, for the overlay / last-answer context. The
    /// LLM-facing context uses <see cref="SnapshotDialogue()"/> (speaker-attributed).
    /// </summary>
    public string Snapshot(TimeSpan _)
    {
        lock (_gate)
        {
            // The argument is ignored; the window comes from the constructor.
            return string.Join(" ", OrderedTurns(DateTime.UtcNow).Select(t => t.Event.Text.Trim()));
        }
    }

    /// <summary>
    /// Recent conversation rendered as speaker-labelled lines:
    /// <c>Interviewer: …</c> / <c>You: …</c> / <c>Unknown: …</c>, consecutive
    /// same-speaker turns merged onto one line. Without the speaker labels the
    /// model cannot tell a probe the INTERVIEWER asked you from the INTERVIEWER's own
    /// summary of YOUR prior answer.
    /// </summary>
    public string SnapshotDialogue()
    {
        lock (_gate)
        {
            return RenderDialogue(OrderedTurns(DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Freshness-cut snapshot: turns whose ARRIVAL is after <paramref name="freshSinceUtc"/>
    /// are the genuinely-new "fresh" bucket; everything at or before the horizon is "earlier"
    /// context. Each bucket renders through the same speaker-run merge as
    /// <see cref="SnapshotDialogue()"/>, so a speaker change is always a NEW labelled
    /// line even when it continues the previous turn's sentence — merging NEVER crosses
    /// a speaker switch.
    /// </summary>
    public DialogueSnapshot SnapshotDialogue(DateTime freshSinceUtc)
    {
        lock (_gate)
        {
            var ordered = OrderedTurns(DateTime.UtcNow);
            if (ordered.Count == 0)
                return new DialogueSnapshot(string.Empty, string.Empty, DateTime.MinValue, false, false);

            var earlier = new List<StoredTurn>();
            var fresh = new List<StoredTurn>();
            foreach (var t in ordered)
                (t.ArrivedAt > freshSinceUtc ? fresh : earlier).Add(t);

            return new DialogueSnapshot(
                RenderDialogue(earlier),
                RenderDialogue(fresh),
                ordered[^1].ArrivedAt,
                HasEarlier: earlier.Count > 0,
                HasFresh: fresh.Count > 0);
        }
    }

    private static string RenderDialogue(IReadOnlyList<StoredTurn> turns)
    {
        if (turns.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        Speaker? current = null;
        foreach (var t in turns)
        {
            var speaker = t.Event.Speaker;
            // A new line starts on the first turn and on every speaker change. For example
            // Interviewer "Hi", Interviewer "tell me", You "sure" renders as "Interviewer: Hi tell
            // me" then "You: sure".
            if (current is null || speaker != current.Value)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(SpeakerLabel(speaker)).Append(": ").Append(t.Event.Text.Trim());
                current = speaker;
            }
            else
            {
                sb.Append(' ').Append(t.Event.Text.Trim());
            }
        }
        return sb.ToString();
    }

    private List<StoredTurn> OrderedTurns(DateTime nowUtc)
    {
        // Trimming here on read means a quiet buffer still drops old turns, because Add trims only
        // when a final arrives.
        Trim(nowUtc);
        // Current interims (at most one per speaker) alongside the committed turns.
        var result = new List<StoredTurn>(_items);
        result.AddRange(_pendingInterim.Values);
        // List.Sort is not stable, so the final-before-interim tiebreak is what keeps equal
        // timestamps in a fixed order.
        result.Sort((a, b) =>
        {
            var order = a.ArrivedAt.CompareTo(b.ArrivedAt);
            if (order != 0) return order;
            // Same instant: a committed final sorts BEFORE an interim.
            return b.Event.IsFinal.CompareTo(a.Event.IsFinal);
        });
        return result;
    }

    private static string SpeakerLabel(Speaker s) => s switch
    {
        Speaker.Interviewer => "Interviewer",
        Speaker.User => "You",
        _ => "Unknown",
    };

    public void Clear()
    {
        lock (_gate)
        {
            _items.Clear();
            _pendingInterim.Clear();
        }
    }

    public int Count
    {
        get
        {
            // Counts committed turns only; pending interims are excluded.
            lock (_gate) return _items.Count;
        }
    }

    /// <summary>
    /// Items are appended in arrival order, so expired ones are all at the front and the loop can
    /// stop at the first that is still in the window. This holds only while callers pass
    /// non-decreasing arrival times.
    /// </summary>
    private void Trim(DateTime nowUtc)
    {
        var cutoff = nowUtc - _window;
        while (_items.First is { } first && first.Value.ArrivedAt < cutoff)
            _items.RemoveFirst();
        if (_pendingInterim.Count > 0)
            foreach (var stale in _pendingInterim
                         .Where(kv => kv.Value.ArrivedAt < cutoff)
                         .Select(kv => kv.Key).ToList())
                _pendingInterim.Remove(stale);
    }

    private sealed record StoredTurn(DateTime ArrivedAt, TranscriptEvent Event);
}

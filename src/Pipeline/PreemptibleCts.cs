namespace InterviewCopilot.Core.Pipeline;

/// <summary>
/// Thread-safe, generation-tagged handle onto the *currently active* cancellation
/// source for one streaming slot — the mailbox a request captures and a cancel/Stop
/// reads, owned by the app-layer <c>ActiveRequestTracker</c>.
/// </summary>
/// <remarks>
/// A single slot must be BOTH targetable (whichever generation is active right now)
/// AND retire-exactly-once (a completed generation must not yank an unrelated newer
/// run). Keep them SEPARATE: <see cref="CancelCurrent"/> signals whatever is active
/// without touching ownership; the generation-owner cancels via the snapshot it holds;
/// and only <see cref="Retire"/> clears the slot — and only while it still points at
/// that generation (<see cref="Interlocked.CompareExchange"/>), so a retire racing a
/// later <see cref="Swap"/> can never wipe the newer generation from under it.
///
/// <see cref="Swap"/> replaces the current source and cancels the displaced one, so a
/// newer request preempts an in-flight one even across a TOCTOU between a pre-check and
/// the store. Swap and CancelCurrent only SIGNAL the old source; the newer generation's
/// <c>streaming</c>/<c>ReferenceEquals</c> identity checks are what stop the displaced
/// work from overwriting the newer request's view.
/// </remarks>
internal sealed class PreemptibleCts
{
    /// <summary>
    /// Starts null until the first Swap, so CancelCurrent and IsCurrent must tolerate an empty
    /// slot; Cancel skips null and IsCurrent returns false for any live source.
    /// </summary>
    private CancellationTokenSource _current = null!;

    /// <summary>
    /// Install a fresh active source (for a new streaming generation), cancelling the one
    /// it displaces. The caller owns <paramref name="next"/> and must still Retire it in
    /// <c>finally</c>.
    /// </summary>
    public CancellationTokenSource Swap(CancellationTokenSource next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Exchange makes the store and the read of the displaced source one atomic step, so two
        // racing Swaps each cancel exactly the source they replaced and none is left running
        // uncancelled.
        var prev = Interlocked.Exchange(ref _current, next);
        // Cancelling after the store means the displaced generation, if it checks IsCurrent on
        // seeing cancellation, already finds itself superseded.
        Cancel(prev);
        return prev;
    }

    /// <summary>
    /// Cancel whatever is *currently* active without taking ownership. Reads the volatile
    /// mailbox, so it may observe a generation that finished a beat ago.
    /// </summary>
    public void CancelCurrent() => Cancel(Volatile.Read(ref _current));

    /// <summary>
    /// True while <paramref name="cts"/> is still the active source — i.e. its generation
    /// has not been superseded (<see cref="Swap"/>) or retired. A streaming generation
    /// checks this at a stage boundary to yield to a newer request without waiting for the
    /// newer one to actually enter a provider call.
    /// </summary>
    public bool IsCurrent(CancellationTokenSource cts) => ReferenceEquals(Volatile.Read(ref _current), cts);

    /// <summary>
    /// Drop the slot only if it still points at <paramref name="owned"/> (a newer
    /// <see cref="Swap"/> may already have replaced it and must keep running), then
    /// dispose <paramref name="owned"/>. Cancelling it afterwards is safe
    /// — a signal read after Retire is a harmless no-op on the disposed source.
    /// </summary>
    public void Retire(CancellationTokenSource owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        // Clears only when the slot still holds owned; if a later Swap installed another source,
        // the exchange fails and that newer generation stays targetable.
        Interlocked.CompareExchange(ref _current, null!, owned);
        // Disposed whether or not the slot was cleared, since the owner is the only one that ever
        // disposes this source.
        owned.Dispose();
    }

    private static void Cancel(CancellationTokenSource? cts)
    {
        if (cts is null) return;
        // A reader may still hold a source that its owner just retired, so cancelling a disposed
        // source is expected and ignored.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* raced a teardown; safe to ignore */ }
    }
}

using System.Collections.Concurrent;
using System.Threading.Channels;
using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Events;

/// <summary>
/// Channel-based implementation of <see cref="IEventBus"/>. Provides 3 properties:
/// <list type="bullet">
/// <item>Typed subscriptions — <c>Subscribe&lt;TranscriptEvent&gt;</c> won't see <c>LlmTokenEvent</c>.</item>
/// <item>Multi publish — <c>Publish</c> fans out to all subscribers.</item>
/// <item><c>Publish</c> is fire-and-forget: a slow subscriber will not block the publisher.</item>
/// </list>
/// AOT-safe: no runtime reflection on event types.
/// </summary>
public sealed class ChannelEventBus : IEventBus, IDisposable
{
    // Key by the event TYPE object (not just the FullName) so two events with the same
    // name from different assemblies map to different sets. The value holds all channels
    // subscribed to that event type.
    private readonly ConcurrentDictionary<Type, SubscriberSet> _setsByType = new();
    /// <summary>
    /// Incremented with Interlocked, so each subscription gets a distinct key even when Subscribe
    /// runs concurrently; the first id is 1.
    /// </summary>
    private long _nextSubscriptionId;
    private int _disposed;

    /// <summary>
    /// Non-generic base lets one dictionary hold sets for every event type and lets Dispose
    /// complete them without knowing T.
    /// </summary>
    private abstract class SubscriberSet
    {
        public abstract void CompleteAll();
    }

    private sealed class SubscriberSet<T> : SubscriberSet
    {
        public ConcurrentDictionary<long, Channel<T>> Channels { get; } = new();

        public override void CompleteAll()
        {
            foreach (var kv in Channels)
            {
                kv.Value.Writer.TryComplete();
            }
        }
    }

    public void Publish<T>(T evt)
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        // Each T has its own SubscriberSet so no cross-event filtering is needed on the hot path.
        if (!_setsByType.TryGetValue(typeof(T), out var setObj)) return;
        // The cast holds because only Subscribe adds entries, always keyed by typeof(T) with a
        // SubscriberSet<T>.
        var set = (SubscriberSet<T>)setObj;

        // Enumerating a ConcurrentDictionary does not throw if subscribers join or leave mid-loop;
        // they may or may not receive this event.
        foreach (var kv in set.Channels)
        {
            // TryWrite on unbounded channel only fails if the channel is completed.
            kv.Value.Writer.TryWrite(evt);
        }
    }

    public async IAsyncEnumerable<T> Subscribe<T>(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var ch = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });

        // GetOrAdd keeps a single set per type when the first two subscribers race.
        var set = (SubscriberSet<T>)_setsByType.GetOrAdd(typeof(T), _ => new SubscriberSet<T>());
        var id = Interlocked.Increment(ref _nextSubscriptionId);
        set.Channels[id] = ch;

        try
        {
            await foreach (var item in ch.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                yield return item;
            }
        }
        finally
        {
            // Runs on cancellation, normal end, or the consumer breaking out, so abandoned
            // channels stop accumulating events.
            set.Channels.TryRemove(id, out _);
            ch.Writer.TryComplete();
        }
    }

    /// <summary>Test-only: inspect current subscriber count for typed bus events.</summary>
    internal int SubscriberCount<T>() =>
        _setsByType.TryGetValue(typeof(T), out var setObj) ? ((SubscriberSet<T>)setObj).Channels.Count : 0;

    public void Dispose()
    {
        // Exchange makes Dispose idempotent; only the first call completes channels.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        foreach (var set in _setsByType.Values)
        {
            set.CompleteAll();
        }
        _setsByType.Clear();
    }
}

using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Screenshots;

/// <summary>
/// Bounded FIFO of screenshots. Capacity is fixed at 4; beyond that, the
/// oldest pending screenshot is dropped on append (FIFO eviction). Publishes
/// <see cref="ScreenshotsChangedEvent"/> on every mutation.
/// </summary>
public sealed class ScreenshotQueue
{
    /// <summary>
    /// Eviction removes at most one item per Append, so the list never grows past this.
    /// </summary>
    public const int MaxItems = 4;

    /// <summary>
    /// Publish is always called after the lock is released, so a subscriber that calls back into
    /// the queue cannot deadlock on _gate.
    /// </summary>
    private readonly IEventBus _bus;
    private readonly object _gate = new();
    private readonly List<Screenshot> _items = new(MaxItems);

    public ScreenshotQueue(IEventBus bus)
    {
        _bus = bus;
    }

    public int Count
    {
        get { lock (_gate) { return _items.Count; } }
    }

    public IReadOnlyList<Screenshot> Snapshot()
    {
        lock (_gate) { return _items.ToArray(); }
    }

    public void Append(Screenshot shot)
    {
        ArgumentNullException.ThrowIfNull(shot);
        IReadOnlyList<Screenshot> snapshot;
        lock (_gate)
        {
            // Add first and trim afterwards: the new shot is always kept and the oldest (index 0)
            // is the one dropped.
            _items.Add(shot);
            if (_items.Count > MaxItems)
            {
                _items.RemoveAt(0);
            }

            // Subscribers get an array copy taken under the lock, so later mutations don't change
            // what they see.
            snapshot = _items.ToArray();
        }

        _bus.Publish(new ScreenshotsChangedEvent(snapshot));
    }

    public bool Remove(Guid id)
    {
        IReadOnlyList<Screenshot> snapshot;
        lock (_gate)
        {
            var index = _items.FindIndex(s => s.Id == id);
            if (index < 0)
            {
                return false;
            }

            _items.RemoveAt(index);
            snapshot = _items.ToArray();
        }

        // The not-found case has already returned false inside the lock.
        _bus.Publish(new ScreenshotsChangedEvent(snapshot));
        return true;
    }

    /// <summary>
    /// Drops every screenshot whose id is in <paramref name="ids"/> in one
    /// atomic mutation and publishes a single <see cref="ScreenshotsChangedEvent"/>.
    /// </summary>
    public bool RemoveRange(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // An empty id set returns false without locking or publishing.
        if (ids.Count == 0)
        {
            return false;
        }

        IReadOnlyList<Screenshot> snapshot;
        lock (_gate)
        {
            // Ids not in the queue are ignored; nothing is published unless at least one item was
            // removed.
            var removed = _items.RemoveAll(s => ids.Contains(s.Id));
            if (removed <= 0)
            {
                return false;
            }

            snapshot = _items.ToArray();
        }

        _bus.Publish(new ScreenshotsChangedEvent(snapshot));
        return true;
    }

    public void Clear()
    {
        bool wasNonEmpty;
        lock (_gate)
        {
            wasNonEmpty = _items.Count > 0;
            _items.Clear();
        }

        // Clearing an empty queue publishes nothing.
        if (wasNonEmpty)
        {
            _bus.Publish(new ScreenshotsChangedEvent(Array.Empty<Screenshot>()));
        }
    }
}

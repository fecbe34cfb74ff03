namespace InterviewCopilot.Core.Abstractions;

/// Implemented in-process over channels. Consumers iterate with
/// `IAsyncEnumerable<T>` and cancel via the supplied <see cref="CancellationToken"/>;
/// because `foreach await` does not honour cancellation for WaitToReadAsync alone,
/// the test/dispatcher pattern uses:
/// <code>
/// var reader = channel.Reader;
/// while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
/// {
///     while (reader.TryRead(out var item)) { ... }
/// }
/// </code>
public interface IEventBus
{
    void Publish<T>(T evt);

    /// <summary>
    /// Cancel ct to end the subscription, and read with the WaitToReadAsync loop above rather than
    /// a plain await foreach.
    /// </summary>
    IAsyncEnumerable<T> Subscribe<T>(CancellationToken ct);
}

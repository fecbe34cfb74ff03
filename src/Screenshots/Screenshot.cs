namespace InterviewCopilot.Core.Screenshots;

/// <summary>
/// A PNG-encoded screen capture, plus its dimensions and the estimated
/// input-token cost of sending it.
/// </summary>
public sealed record Screenshot(
    Guid Id,
    byte[] PngBytes,
    int Width,
    int Height,
    int EstimatedTokens,
    DateTimeOffset CapturedAt);

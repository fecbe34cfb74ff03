namespace InterviewCopilot.Core.Screenshots;

/// <summary>
/// Estimates the input-token cost of sending one image to a vision model:
///     tokens ≈ (width × height) / 750
/// — so a 4K monitor (3840 × 2160 ≈ 8.3 MP) costs ≈ 11 000 input tokens by
/// this formula; smaller captures (~ 1280 × 720 ≈ 0.9 MP) cost ≈ 1200 tokens.
/// The estimate is clamped to a [1500, 16000] band.
/// </summary>
public static class ImageTokenEstimator
{
    private const int Floor = 1500;
    private const int Ceiling = 16000;

    public static int Estimate(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            // Zero or negative dimensions fall back to the floor instead of a zero or negative
            // cost.
            return Floor;
        }

        // The long multiply keeps large dimensions from overflowing int before dividing, e.g. 3840
        // × 2160 = 8 294 400, / 750 = 11 059.
        var raw = ((long)width * height) / 750L;
        // Small captures are billed at the floor: 1280 × 720 gives 1228, which returns 1500.
        if (raw < Floor)
        {
            return Floor;
        }

        if (raw > Ceiling)
        {
            return Ceiling;
        }

        return (int)raw;
    }
}

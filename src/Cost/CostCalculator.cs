namespace InterviewCopilot.Core.Cost;

/// <summary>
/// USD cost of a call from its token usage, at per-million-token list prices chosen by model
/// family. Cache writes cost 1.25× and cache reads 0.1× the input price.
/// </summary>
public static class CostCalculator
{
    private sealed record Prices(decimal InputPerMillion, decimal OutputPerMillion);

    private static readonly Prices Opus = new(5m, 25m);
    private static readonly Prices Sonnet = new(3m, 15m);
    private static readonly Prices Haiku = new(1m, 5m);

    public static decimal Compute(string model, TokenUsage usage)
    {
        var prices = PricesFor(model);
        var input = usage.InputTokens * prices.InputPerMillion
                    + usage.CacheCreationInputTokens * prices.InputPerMillion * 1.25m
                    + usage.CacheReadInputTokens * prices.InputPerMillion * 0.1m;
        return (input + usage.OutputTokens * prices.OutputPerMillion) / 1_000_000m;
    }

    /// <summary>Share of all input tokens that were read from the cache; 0 with no input.</summary>
    public static double CacheHitRate(TokenUsage usage)
    {
        var total = (double)usage.InputTokens + usage.CacheCreationInputTokens + usage.CacheReadInputTokens;
        return total <= 0 ? 0 : usage.CacheReadInputTokens / total;
    }

    // An unknown family is priced as sonnet, the default model.
    private static Prices PricesFor(string model)
    {
        if (model.Contains("opus", StringComparison.OrdinalIgnoreCase)) return Opus;
        if (model.Contains("haiku", StringComparison.OrdinalIgnoreCase)) return Haiku;
        return Sonnet;
    }
}

/*
 * Unit-tests the profile rules without a host: the static prompt templates and language catalog,
 * the JSON profile store on a temporary folder, and the system prompt builder with null loggers.
 * Every store built over the same root reads the same files, which the active-marker check relies
 * on.
 */
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Profiles;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewCopilot.Tests;

/// <summary>The profile rules: prompt templates, languages, the store and the prompt builder.</summary>
public sealed class ProfileRuleTests
{
    [Fact]
    public void TheUserPromptSeparatesContextFromWhatToAnswerNow()
    {
        // The arguments are earlier context, its flag, the current question, its flag, a
        // screenshot count of 2, and extra text.
        var prompt = PromptTemplates.BuildTranscriptUserPrompt("Interviewer: Hi", true, "Interviewer: Why Rust?", true, 2, "Use ownership.");
        // The context must come before the "answer this now" marker, and the marker before the
        // question.
        Assert.True(prompt.IndexOf("Interviewer: Hi") < prompt.IndexOf("answer this now") && prompt.IndexOf("answer this now") < prompt.IndexOf("Why Rust?"));
        Assert.Contains("2 screenshots are attached", prompt);
        Assert.Contains("Use ownership.", prompt);
        // With no question and no screenshots, the marker is left out.
        Assert.DoesNotContain("answer this now", PromptTemplates.BuildTranscriptUserPrompt("", false, "", false, 0, null));

        // The token budget rises from concise to standard to detailed. A null verbosity is treated
        // as standard.
        Assert.True(PromptTemplates.MaxTokensFor("general", "concise") < PromptTemplates.MaxTokensFor("general", "standard"));
        Assert.True(PromptTemplates.MaxTokensFor("general", "standard") < PromptTemplates.MaxTokensFor("general", "detailed"));
        Assert.Equal(PromptTemplates.MaxTokensFor("general", null), PromptTemplates.MaxTokensFor("general", "standard"));
        // Coding mode uses thinking with "high" effort. General mode uses neither.
        Assert.Equal((true, "high"), (PromptTemplates.UsesThinking("coding"), PromptTemplates.EffortForMode("coding")));
        Assert.Equal((false, null), (PromptTemplates.UsesThinking("general"), PromptTemplates.EffortForMode("general")));
    }

    [Fact]
    public void LanguagesAreValidatedForDeepgramWithEnglishAsTheFallback()
    {
        // " UK " becomes "uk", so input is trimmed and lower-cased. "en-US" is reduced to "en".
        // Unknown or null input falls back to "en" with the out flag set.
        Assert.Equal(("en", false), (LanguageCatalog.ValidateForDeepgram("en-US", out var a), a));
        Assert.Equal(("uk", false), (LanguageCatalog.ValidateForDeepgram(" UK ", out var b), b));
        Assert.Equal(("en", true), (LanguageCatalog.ValidateForDeepgram("xx", out var c), c));
        Assert.Equal(("en", true), (LanguageCatalog.ValidateForDeepgram(null, out var d), d));
        // An unknown code is shown as the code itself.
        Assert.Equal(("Ukrainian", "xx"), (LanguageCatalog.DisplayName("uk"), LanguageCatalog.DisplayName("xx")));
    }

    [Fact]
    public async Task TheStoreKeepsProfilesPerOwnerSortedByNameWithTheActiveMarker()
    {
        var root = TestEnvironment.NewFolder();
        var store = Recordings.Store(root);
        var owner = new UserContext("owner/1");
        // The expected order is Alpha, beta, Zed, which is case-insensitive: an ordinal sort would
        // put "Zed" before "beta". The owner id contains a slash.
        await store.SaveAsync(owner, Recordings.Profile(owner, "b", "beta"), default);
        await store.SaveAsync(owner, Recordings.Profile(owner, "a", "Zed"), default);
        await store.SaveAsync(owner, Recordings.Profile(owner, "c", "Alpha") with { KnowledgeBasePaths = null }, default);

        Assert.Equal(["Alpha", "beta", "Zed"], (await store.ListAsync(owner, default)).Select(p => p.Name));
        Assert.Empty(await store.ListAsync(UserContext.Local, default));
        Assert.Null(await store.GetAsync(owner, "missing", default));
        // A profile saved with null knowledge-base paths reads back with a non-null list.
        Assert.NotNull((await store.GetAsync(owner, "c", default))!.KnowledgeBasePaths);

        await store.SetActiveIdAsync(owner, "b", default);
        // A second store over the same root reads the marker, so the marker is persisted on disk.
        Assert.Equal("b", await Recordings.Store(root).GetActiveIdAsync(owner, default));
        // Passing null clears the active marker.
        await store.SetActiveIdAsync(owner, null!, default);
        Assert.Null(await store.GetActiveIdAsync(owner, default));
        // The slash in profile id "x/y" becomes an underscore, giving "x_y.cv.txt" in the owner's
        // folder.
        Assert.Equal(Path.Combine(store.DirectoryFor(owner), "x_y.cv.txt"), store.GetCvTextPath(owner, "x/y"));
    }

    [Fact]
    public async Task ThePromptFallsBackToTheCachedCvAndLeavesOutWhatCannotBeRead()
    {
        var root = TestEnvironment.NewFolder();
        var store = Recordings.Store(root);
        var builder = new SystemPromptBuilder(new CvParser(NullLogger<CvParser>.Instance), store, NullLogger<SystemPromptBuilder>.Instance);
        var owner = new UserContext("acct");
        var profile = Recordings.Profile(owner, "p", "P") with { JobDescription = "Build APIs", KnowledgeBasePaths = [Path.Combine(root, "gone.md")] };
        // Cached CV text is written at the path the store gives for profile "p". The builder falls
        // back to it here.
        await File.WriteAllTextAsync(store.GetCvTextPath(owner, "p"), "Cached CV from the cloud");

        var built = await builder.BuildAsync(profile, default);
        Assert.Contains("Cached CV from the cloud", built.Text);
        Assert.Contains("Build APIs", built.Text);
        // A knowledge-base file that does not exist is left out, and its name does not appear in
        // the prompt.
        Assert.DoesNotContain("gone.md", built.Text);
        // The token estimate is the length divided by four with integer division; for example,
        // 1000 characters gives 250.
        Assert.Equal(built.Text.Length / 4, built.ApproxTokenCount);

        var own = Path.Combine(root, "cv.txt");
        await File.WriteAllTextAsync(own, "My own CV");
        // When the profile's own CV file is readable, it is used instead of the cached text.
        var withOwn = await builder.BuildAsync(profile with { CvPath = own }, default);
        Assert.Contains("My own CV", withOwn.Text);
        Assert.DoesNotContain("Cached CV", withOwn.Text);
    }
}

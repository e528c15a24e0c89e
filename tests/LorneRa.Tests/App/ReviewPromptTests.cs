/*
 * Checks when the store review prompt appears, using a settable clock and a temp folder that holds
 * the saved prompt state. The policy cases are all judged thirty days after Start against a state
 * that is just eligible, and each case changes one field. CreateRun wires a new coordinator,
 * service and view model over the same folder, so calling it again acts like a new app launch that
 * reads what the earlier run saved.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.Reviews;
using LorneRa.App.Services.Reviews;
using LorneRa.App.ViewModels;

namespace LorneRa.Tests.App;

public sealed class ReviewPromptTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A unique folder per test instance keeps saved prompt state from leaking between tests;
    /// Dispose removes it.
    /// </summary>
    private readonly string _directory =
        Path.Combine(Path.GetTempPath(), "lornera-review-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ManualTime _time = new() { Now = Start };
    private readonly RecordingBrowser _browser = new();

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// Every case is checked at Start plus 30 days. A FirstUsedAt of Start+28 means two days of
    /// use, and a LastPromptedAt of Start+1 means the last prompt was 29 days earlier. The 29/30
    /// pair pins the re-ask gap at exactly 30 days.
    /// </summary>
    public static TheoryData<string, ReviewPromptState, bool> PolicyCases => new()
    {
        { "enough use", Used(), true },
        { "too few launches", Used() with { AppUsageCount = 2 }, false },
        { "too few links", Used() with { SuccessfulPublicLinkStartCount = 1 }, false },
        { "first use two days ago", Used() with { FirstUsedAt = Start.AddDays(28) }, false },
        { "never used", Used() with { FirstUsedAt = null }, false },
        { "asked 29 days ago", Used() with { LastPromptedAt = Start.AddDays(1) }, false },
        { "asked 30 days ago", Used() with { LastPromptedAt = Start }, true },
        { "rated", Used() with { HasRated = true }, false },
        { "don't ask", Used() with { IsDismissedForever = true }, false },
    };

    [Theory]
    [MemberData(nameof(PolicyCases))]
    public void Policy_PromptsOnlyAfterRealUse_AndRespectsTheAnswer(string name, ReviewPromptState state, bool eligible)
    {
        Assert.True(eligible == new ReviewPromptPolicy().IsEligible(state, Start.AddDays(30)), name);
    }

    [Fact]
    public void Prompt_ShowsOnceEligible_LaterWaits_AndDontAskIsRememberedByTheNextRun()
    {
        var (service, prompt) = CreateRun();
        for (var run = 0; run < 3; run++)
        {
            service.RecordAppUsage();
        }

        service.RecordSuccessfulPublicLinkStart();
        service.RecordSuccessfulPublicLinkStart();
        // All usage is recorded at Start, so the counts are met on the first day, yet the prompt
        // stays hidden until enough days have passed. Three days later it shows.
        service.ShowPromptIfEligible();
        Assert.False(prompt.IsVisible);

        _time.Now = Start.AddDays(3);
        service.ShowPromptIfEligible();
        Assert.True(prompt.IsVisible);
        prompt.DismissCommand.Execute(null);
        Assert.False(prompt.IsVisible);

        // Seven days after the dismissal at day 3, a new run stays hidden. At day 33 the 30-day
        // gap since day 3 has passed, so it shows again.
        _time.Now = Start.AddDays(10);
        var (nextService, nextPrompt) = CreateRun();
        nextService.ShowPromptIfEligible();
        Assert.False(nextPrompt.IsVisible);

        _time.Now = Start.AddDays(33);
        nextService.ShowPromptIfEligible();
        Assert.True(nextPrompt.IsVisible);
        nextPrompt.DismissForeverCommand.Execute(null);

        // A third run reads the don't-ask answer back from the folder, even 400 days later.
        _time.Now = Start.AddDays(400);
        var (lastService, lastPrompt) = CreateRun();
        lastService.ShowPromptIfEligible();
        Assert.False(lastPrompt.IsVisible);
    }

    [Fact]
    public async Task Rate_WithoutAStoreReview_OpensTheStorePage_AndEndsThePrompts()
    {
        var (service, prompt) = CreateRun();
        prompt.Show();

        await prompt.OpenInfoLinkCommand.ExecuteAsync(null);

        Assert.False(prompt.IsVisible);
        Assert.Equal(AboutViewModel.MicrosoftStoreUrl, Assert.Single(_browser.Urls));
        // A fresh store over the same folder shows that HasRated was written to disk.
        Assert.True(new ReviewPromptStateStore(new TempAppData(_directory)).Load().HasRated);
    }

    private static ReviewPromptState Used() => new()
    {
        AppUsageCount = 3,
        SuccessfulPublicLinkStartCount = 2,
        FirstUsedAt = Start,
    };

    /// <summary>
    /// The browser and the clock are shared across runs, so moving the time affects every run and
    /// all opened URLs land in one list.
    /// </summary>
    private (ReviewPromptService Service, StoreReviewPromptViewModel Prompt) CreateRun()
    {
        var coordinator = new ReviewPromptCoordinator(
            new ReviewPromptStateStore(new TempAppData(_directory)),
            new ReviewPromptPolicy(),
            new NoStoreReviewService(),
            _browser,
            _time);
        var prompt = new StoreReviewPromptViewModel(coordinator);
        return (new ReviewPromptService(coordinator, prompt), prompt);
    }

    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        /// <summary>
        /// Setting Now moves the clock seen by every coordinator built with _time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class RecordingBrowser : IBrowserService
    {
        public List<string> Urls { get; } = [];

        public Task OpenAsync(string url)
        {
            Urls.Add(url);
            return Task.CompletedTask;
        }
    }
}

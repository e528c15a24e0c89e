/*
 * Shows progress for a three-step publishing stage by turning free-text progress messages into a
 * completed-step count from 0 to 3. SetProgress stores the message and derives the count by
 * keyword matching, and Complete sets the count to 3. Every Done and Active flag is computed from
 * that count. The change hook re-raises notifications for all of them so bound views stay in step.
 * Footer actions are hidden for this step.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed partial class CustomUrlPublishingStepViewModel : CustomUrlStepViewModel
{
    [ObservableProperty]
    private int _publishingCompletedSteps;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    public CustomUrlPublishingStepViewModel()
        : base("Creating custom URL", "Cloudflare is creating the tunnel, DNS record, and public route.", "Continue")
    {
    }

    public override bool ShowFooterActions => false;

    public bool PublishStepOneDone => PublishingCompletedSteps >= 1;

    public bool PublishStepTwoDone => PublishingCompletedSteps >= 2;

    public bool PublishStepThreeDone => PublishingCompletedSteps >= 3;

    public bool PublishLineOneDone => PublishStepOneDone;

    public bool PublishLineTwoDone => PublishStepTwoDone;

    /// <summary>
    /// For counts 0 to 2, exactly one Active flag is true. At 3 none is, because every step is then
    /// done.
    /// </summary>
    public bool PublishStepOneActive => PublishingCompletedSteps == 0;

    public bool PublishStepTwoActive => PublishingCompletedSteps == 1;

    public bool PublishStepThreeActive => PublishingCompletedSteps == 2;

    public void SetProgress(string message)
    {
        ProgressMessage = message;
        PublishingCompletedSteps = GetCompletedPublishingSteps(message);
    }

    public void Complete()
    {
        // This is the only way to reach 3, since message matching returns at most 2.
        PublishingCompletedSteps = 3;
    }

    /// <summary>
    /// The flags below have no backing fields, so this hook must raise their notifications itself,
    /// or bindings would keep stale values.
    /// </summary>
    partial void OnPublishingCompletedStepsChanged(int value)
    {
        OnPropertyChanged(nameof(PublishStepOneDone));
        OnPropertyChanged(nameof(PublishStepTwoDone));
        OnPropertyChanged(nameof(PublishStepThreeDone));
        OnPropertyChanged(nameof(PublishLineOneDone));
        OnPropertyChanged(nameof(PublishLineTwoDone));
        OnPropertyChanged(nameof(PublishStepOneActive));
        OnPropertyChanged(nameof(PublishStepTwoActive));
        OnPropertyChanged(nameof(PublishStepThreeActive));
    }

    /// <summary>
    /// Keywords are checked in order, so "Starting secure tunnel for route" yields 2, not 1.
    /// "Creating DNS record" yields 1. Unmatched, null or blank messages yield 0, which can lower
    /// an earlier count.
    /// </summary>
    private static int GetCompletedPublishingSteps(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return 0;
        }

        if (message.Contains("Starting secure tunnel", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (message.Contains("DNS", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("route", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 0;
    }
}

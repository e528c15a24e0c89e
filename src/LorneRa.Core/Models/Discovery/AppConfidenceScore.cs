namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// A 0-100 confidence that a listener is a user's web app, with the rule names behind it.
/// </summary>
public readonly record struct AppConfidenceScore
{
    private readonly IReadOnlyList<string>? _reasons;

    public int Value { get; init; }

    /// <summary>
    /// Empty for the default value, so an unscored probe never yields null.
    /// </summary>
    public IReadOnlyList<string> Reasons
    {
        get => _reasons ?? [];
        init => _reasons = value;
    }
}

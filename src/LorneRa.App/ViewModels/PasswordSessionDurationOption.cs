/*
 * Pairs a display label with a session length in whole minutes.
 */
namespace LorneRa.App.ViewModels;

public sealed record PasswordSessionDurationOption(string Label, int Minutes)
{
    /// <summary>
    /// Converted on each read.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromMinutes(Minutes);

    /// <summary>
    /// Text shows only the label.
    /// </summary>
    public override string ToString() => Label;
}

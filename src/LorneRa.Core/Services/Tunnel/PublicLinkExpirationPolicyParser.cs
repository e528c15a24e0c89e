/*
 * Turns short text such as today, 2h or 1d 12h into an expiration policy, returning false instead
 * of throwing on anything it cannot read. Input is stripped of all whitespace and lowercased, then
 * either matched to today or read as a run of number-unit pairs whose sum must stay within the
 * expiration limits.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Parses compact duration expressions for public links.
/// </summary>
public sealed class PublicLinkExpirationPolicyParser : IPublicLinkExpirationPolicyParser
{
    /// <inheritdoc />
    public bool TryParse(string? value, out PublicLinkExpirationPolicy policy)
    {
        policy = PublicLinkExpirationPolicy.None;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Whitespace is removed everywhere, not just at the ends, so 1 D 12 H becomes 1d12h.
        var normalized = new string(value.Trim()
            .Where(character => !char.IsWhiteSpace(character))
            .Select(character => char.ToLowerInvariant(character))
            .ToArray());
        if (string.Equals(normalized, "today", StringComparison.Ordinal))
        {
            policy = PublicLinkExpirationPolicy.UntilEndOfToday;
            return true;
        }

        if (!TryParseDuration(normalized, out var duration))
        {
            return false;
        }

        policy = PublicLinkExpirationPolicy.ForDuration(duration);
        return true;
    }

    private static bool TryParseDuration(string value, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (value.Length == 0)
        {
            return false;
        }

        var index = 0;
        // Each pass reads digits then letters; e.g. 1d12h gives 1 day then 12 hours, 36 hours in
        // total. A bare number, a bare unit or a character such as a dot or minus sign ends the
        // parse with false.
        while (index < value.Length)
        {
            var numberStart = index;
            while (index < value.Length && char.IsDigit(value[index]))
            {
                index++;
            }

            if (numberStart == index
                || !long.TryParse(value[numberStart..index], out var number))
            {
                return false;
            }

            var unitStart = index;
            while (index < value.Length && char.IsAsciiLetter(value[index]))
            {
                index++;
            }

            if (unitStart == index)
            {
                return false;
            }

            if (!TryCreatePart(number, value[unitStart..index], out var part))
            {
                return false;
            }

            duration += part;
            // Checked after each part, so the running sum stays bounded however many parts the
            // text has.
            if (duration > PublicLinkExpirationLimits.MaximumDuration)
            {
                return false;
            }
        }

        // The total still has to pass the limits' validity check, which may reject values the
        // running maximum lets through.
        return PublicLinkExpirationLimits.IsValidDuration(duration);
    }

    private static bool TryCreatePart(long number, string unit, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        // Each unit caps its number at the whole units that fit in the maximum duration, which
        // also keeps FromDays, FromHours and FromMinutes away from overflow on huge values.
        var maximumMinutes = (long)Math.Floor(PublicLinkExpirationLimits.MaximumDuration.TotalMinutes);
        switch (unit)
        {
            case "day":
            case "days":
            case "d":
                if (number > (long)Math.Floor(PublicLinkExpirationLimits.MaximumDuration.TotalDays))
                {
                    return false;
                }

                duration = TimeSpan.FromDays(number);
                return true;
            case "hour":
            case "hours":
            case "h":
                if (number > (long)Math.Floor(PublicLinkExpirationLimits.MaximumDuration.TotalHours))
                {
                    return false;
                }

                duration = TimeSpan.FromHours(number);
                return true;
            case "min":
            case "mins":
            case "minute":
            case "minutes":
            case "m":
                if (number > maximumMinutes)
                {
                    return false;
                }

                duration = TimeSpan.FromMinutes(number);
                return true;
            default:
                return false;
        }
    }
}

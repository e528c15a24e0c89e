/*
 * Immutable record carrying a required public URL, a password flag, and optional callbacks for
 * verification start, pending changes, result and completion.
 */
using System;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed record PublicLinkVerificationRequest
{
    public required string PublicUrl { get; init; }

    public bool IsPasswordProtected { get; init; }

    /// <summary>
    /// Every callback is nullable, so any may be left unset.
    /// </summary>
    public Action<string>? VerificationStarted { get; init; }

    public Action<string, bool>? VerificationPendingChanged { get; init; }

    public Action<string, PublicLinkVerificationResult>? VerificationResultReceived { get; init; }

    public Action<string, bool>? VerificationCompleted { get; init; }
}

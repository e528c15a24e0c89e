/*
 * Pairs a chosen password protection with an optional password that defaults to null.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.Models.AppLinks;

public sealed record PasswordProtectionResult(
    TunnelPasswordProtection Protection,
    string? Password = null);

/*
 * Builds password protection records, with overloads for a custom failed-attempt limit and session
 * duration, and checks a password against a record.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface ITunnelPasswordProtectionService
{
    TunnelPasswordProtection Create(string password);
    TunnelPasswordProtection Create(
        string password,
        int maxFailedAttempts);

    TunnelPasswordProtection Create(
        string password,
        int maxFailedAttempts,
        TimeSpan accessSessionDuration);

    bool Verify(string password, TunnelPasswordProtection protection);
}

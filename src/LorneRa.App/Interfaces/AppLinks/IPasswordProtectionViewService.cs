/*
 * Asks for password protection settings and returns them as a result.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IPasswordProtectionViewService
{
    Task<PasswordProtectionResult> ShowAsync(PasswordProtectionRequest request);
}

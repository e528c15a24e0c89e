using LorneRa.Core.Interfaces.Storage;
using LorneRa.Hosting.Interfaces.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Builds the credential store for the running operating system.
/// </summary>
public static class CustomDomainCredentialStoreFactory
{
    /// <summary>
    /// Windows, Linux and macOS share SecureCustomDomainCredentialStore, which picks DPAPI,
    /// secret-tool or the keychain itself. It starts its helper processes on its own and takes no
    /// runner.
    /// </summary>
    public static ICustomDomainCredentialStore Create(
        IAppDataPathProvider pathProvider,
        ISecureCredentialStorageCommandRunner commandRunner)
    {
        return GetCurrentPlatform() switch
        {
            CustomDomainCredentialStorePlatform.Windows or
                CustomDomainCredentialStorePlatform.Linux or
                CustomDomainCredentialStorePlatform.MacOS => new SecureCustomDomainCredentialStore(pathProvider),
            // Unsupported has no backend. The same store is handed out so that resolving the
            // account services still works; each of its calls throws PlatformNotSupportedException
            // and the unsupported diagnostics keep a token from being saved.
            _ => new SecureCustomDomainCredentialStore(pathProvider),
        };
    }

    internal static CustomDomainCredentialStorePlatform GetCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return CustomDomainCredentialStorePlatform.Windows;
        }

        if (OperatingSystem.IsLinux())
        {
            return CustomDomainCredentialStorePlatform.Linux;
        }

        return OperatingSystem.IsMacOS()
            ? CustomDomainCredentialStorePlatform.MacOS
            : CustomDomainCredentialStorePlatform.Unsupported;
    }
}

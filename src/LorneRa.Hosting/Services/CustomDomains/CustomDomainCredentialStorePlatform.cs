/*
 * Names the platforms the credential store distinguishes, plus an Unsupported member.
 */
namespace LorneRa.Hosting.Services.CustomDomains;

internal enum CustomDomainCredentialStorePlatform
{
    Windows,
    Linux,
    MacOS,
    Unsupported
}

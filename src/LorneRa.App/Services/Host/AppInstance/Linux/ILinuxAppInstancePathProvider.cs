/*
 * Builds the Linux instance paths for a given instance name.
 */
namespace LorneRa.App.Services.Host.AppInstance.Linux;

internal interface ILinuxAppInstancePathProvider
{
    LinuxAppInstancePaths GetPaths(string instanceName);
}

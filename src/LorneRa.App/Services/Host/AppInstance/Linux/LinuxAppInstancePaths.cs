namespace LorneRa.App.Services.Host.AppInstance.Linux;

/// <summary>
/// The folder that holds the instance files, the lock file and the activation socket.
/// </summary>
internal sealed record LinuxAppInstancePaths(
    string BaseDirectory,
    string LockFilePath,
    string SocketPath);

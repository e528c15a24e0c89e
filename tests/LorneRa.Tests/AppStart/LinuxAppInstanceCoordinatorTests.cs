using LorneRa.App.Services.Host.AppInstance.Linux;

namespace LorneRa.Tests.AppStart;

/// <summary>
/// Single instance on Linux: the file lock picks the primary and the UNIX socket carries the
/// second launch's wake-up. Each test gets its own runtime folder.
/// </summary>
public sealed class LinuxAppInstanceCoordinatorTests : IDisposable
{
    private const string InstanceName = "LorneRa.Tests.SingleInstance";

    private readonly string _runtimeDirectory =
        Directory.CreateTempSubdirectory("lornera-appstart-").FullName;

    private readonly LinuxAppInstancePathProvider _pathProvider;

    public LinuxAppInstanceCoordinatorTests()
    {
        _pathProvider = new LinuxAppInstancePathProvider(
            name => name == "XDG_RUNTIME_DIR" ? _runtimeDirectory : null,
            Path.GetTempPath,
            () => "tester");
    }

    public void Dispose()
    {
        Directory.Delete(_runtimeDirectory, recursive: true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SecondLaunchWakesThePrimaryEvenOverASocketLeftByACrash(bool staleSocketLeft)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var socketPath = _pathProvider.GetPaths(InstanceName).SocketPath;
        if (staleSocketLeft)
        {
            // A primary that was killed leaves its socket file behind (a closed socket would have
            // removed it), so a plain file stands in for it.
            Directory.CreateDirectory(Path.GetDirectoryName(socketPath)!);
            File.WriteAllText(socketPath, string.Empty);
        }

        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var primary = CreateCoordinator();
        primary.ActivationRequested += () => activated.TrySetResult();
        Assert.True(primary.TryBecomePrimaryInstance());
        primary.StartActivationListener();

        using (var second = CreateCoordinator())
        {
            Assert.False(second.TryBecomePrimaryInstance());
            await second.NotifyPrimaryInstanceAsync();
        }

        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Closing the primary removes its socket and frees the lock for the next launch.
        primary.Dispose();
        Assert.False(File.Exists(socketPath));
        using var next = CreateCoordinator();
        Assert.True(next.TryBecomePrimaryInstance());
    }

    private LinuxAppInstanceCoordinator CreateCoordinator()
    {
        return new LinuxAppInstanceCoordinator(InstanceName, _pathProvider);
    }
}

/*
 * Exercises the bounded file logger with tiny limits: three files of at most 300 bytes each, with
 * Information as the lowest level written. Each test logs through a provider on a fresh logs
 * folder and reads the files back to check rotation, retention, level filtering and recovery after
 * the folder is deleted.
 */
using LorneRa.Core.Services.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LorneRa.Tests.Diagnostics;

public sealed class BoundedFileLoggerProviderTests : IDisposable
{
    private readonly string _directory =
        Path.Combine(Path.GetTempPath(), "lornera-log-tests-" + Guid.NewGuid().ToString("N"), "logs");

    /// <summary>
    /// _directory is a logs subfolder of a unique root, so deleting the root cleans up both.
    /// </summary>
    public void Dispose()
    {
        var root = Path.GetDirectoryName(_directory)!;
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Logs_RotateAtTheSizeLimit_AndKeepAtMostMaxFiles()
    {
        using var provider = CreateProvider();
        var logger = provider.CreateLogger("Test");

        // Forty entries numbered 000 to 039 pass 300 bytes many times over. With only three files
        // kept, the earliest entries, entry 000 among them, must be gone.
        for (var index = 0; index < 40; index++)
        {
            logger.LogInformation("entry {Index:D3}", index);
        }

        logger.LogDebug("below the minimum level");

        // Default string ordering puts lornera.1.log and lornera.2.log before lornera.log because
        // digits sort before letters.
        var files = Directory.GetFiles(_directory).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(new[] { "lornera.1.log", "lornera.2.log", "lornera.log" }, files);
        Assert.All(files, file => Assert.InRange(new FileInfo(Path.Combine(_directory, file!)).Length, 1, 300));
        var current = Read("lornera.log");
        Assert.Contains("entry 039", current);
        Assert.DoesNotContain("entry 000", Read("lornera.2.log") + Read("lornera.1.log") + current);
        // Older entries move to higher numbers.
        Assert.True(LastIndex(Read("lornera.2.log")) < FirstIndex(Read("lornera.1.log")));
        Assert.True(LastIndex(Read("lornera.1.log")) < FirstIndex(current));
        Assert.DoesNotContain("below the minimum level", current);
    }

    [Fact]
    public void Logging_GoesOnAfterTheLogsAreDeleted()
    {
        using var provider = CreateProvider();
        var logger = provider.CreateLogger("Test");
        logger.LogInformation("before clearing");

        // The folder is deleted while the provider is open. The next write must recreate it and
        // start a new current file.
        Directory.Delete(_directory, recursive: true);
        logger.LogWarning("after clearing");

        var current = Read("lornera.log");
        Assert.Contains("[Warning] Test: after clearing", current);
        Assert.DoesNotContain("before clearing", current);
    }

    private BoundedFileLoggerProvider CreateProvider()
    {
        return new BoundedFileLoggerProvider(new SupportLogOptions
        {
            DirectoryPath = _directory,
            MaxFiles = 3,
            MaxFileSizeBytes = 300,
            MinimumLevel = LogLevel.Information
        });
    }

    private string Read(string fileName) => File.ReadAllText(Path.Combine(_directory, fileName));

    /// <summary>
    /// Takes the three digits after the first "entry " in the text, so "entry 012" gives 12.
    /// LastIndex does the same for the last occurrence.
    /// </summary>
    private static int FirstIndex(string text) => int.Parse(text.Split("entry ")[1][..3]);

    private static int LastIndex(string text) => int.Parse(text.Split("entry ")[^1][..3]);
}

/*
 * Covers the gates around startup and shutdown: the diagnostics sheet, the responsible-use sheet
 * and the shutdown confirmation. The responsible-use and shutdown calls return tasks that stay
 * pending while their sheet is visible and finish when a command answers them, so the tests start
 * the call, drive the commands, then await the task. Saved answers live in a per-test temp folder,
 * and TempAppData at the end points app data at such folders for other test classes too.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Services.Host.UI;
using LorneRa.App.Services.ResponsibleUse;
using LorneRa.App.ViewModels;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Tests.App;

public sealed class StartupGateTests : IDisposable
{
    private readonly string _directory =
        Path.Combine(Path.GetTempPath(), "lornera-gate-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task StartupCheck_BlocksOnAFatalResult_AndPassesOnRetry()
    {
        var fatal = StartupDiagnosticsResult.Fatal(
            StartupDiagnosticsIssue.NoInternet, "No internet", "LorneRa cannot reach the internet.", "Check the network.", "target=127.0.0.1:9");
        // Results come out in order, so the first run gets the fatal result and the retry gets the
        // healthy one.
        var diagnostics = new QueuedDiagnostics(fatal, StartupDiagnosticsResult.Healthy);
        var clipboard = new RecordingClipboard();
        var gate = new StartupDiagnosticsViewModel(diagnostics, clipboard, new NoFolders(), new NoLogDirectory());
        var passed = 0;
        gate.Passed += () => passed++;

        var first = await gate.RunAsync();

        Assert.True(first.IsFatal);
        Assert.True(gate.IsVisible);
        Assert.True(gate.ShowActions);
        Assert.Equal("No internet", gate.Title);
        Assert.Equal("Copy details", gate.SecondaryActionText);
        // For a fatal result, the secondary action copies the technical details string, not the
        // message, to the clipboard.
        await gate.SecondaryActionCommand.ExecuteAsync(null);
        Assert.Equal("target=127.0.0.1:9", clipboard.Text);
        Assert.Equal(0, passed);

        // Retry runs the diagnostics again. The healthy result hides the sheet and raises Passed
        // exactly once.
        await gate.RetryCommand.ExecuteAsync(null);

        Assert.False(gate.IsVisible);
        Assert.False(gate.IsFatal);
        Assert.Equal(1, passed);
    }

    [Fact]
    public async Task ResponsibleUse_IsAskedOnce_AndRememberedByTheNextRun()
    {
        var firstRun = new ResponsibleUseViewModel(new ResponsibleUseService(new TempAppData(_directory)));

        // Not awaited yet: the task stays pending while the sheet is shown, and Continue stays
        // disabled until the box is acknowledged.
        var decision = firstRun.EnsureAcceptedAsync();
        Assert.True(firstRun.IsVisible);
        Assert.False(firstRun.ContinueCommand.CanExecute(null));
        firstRun.IsAcknowledged = true;
        await firstRun.ContinueCommand.ExecuteAsync(null);

        Assert.True(await decision);
        Assert.False(firstRun.IsVisible);
        // A second view model over the same folder finds the saved acceptance and answers true
        // without showing the sheet.
        var nextRun = new ResponsibleUseViewModel(new ResponsibleUseService(new TempAppData(_directory)));
        Assert.True(await nextRun.EnsureAcceptedAsync());
        Assert.False(nextRun.IsVisible);
    }

    [Theory]
    [InlineData("{\"AcceptedVersion\":0}")]
    [InlineData("not json")]
    public async Task ResponsibleUse_AnOlderOrUnreadableAcceptance_AsksAgain(string stored)
    {
        Directory.CreateDirectory(_directory);
        // An acceptance saved for version 0 and a file that isn't JSON both make the service ask
        // again rather than fail.
        await File.WriteAllTextAsync(Path.Combine(_directory, "responsible-use.json"), stored);

        var service = new ResponsibleUseService(new TempAppData(_directory));

        Assert.True(await service.IsAcceptanceRequiredAsync());
    }

    [Fact]
    public async Task Shutdown_AsksFirstOnlyWhenLinksAreLive()
    {
        var sheet = new ShutdownConfirmationViewModel();
        var service = new ShutdownConfirmationService(sheet);

        // With zero live links the call answers true at once and no sheet appears.
        Assert.True(await service.ConfirmShutdownAsync(0));
        Assert.False(sheet.IsVisible);

        var declined = service.ConfirmShutdownAsync(2);
        Assert.True(sheet.IsVisible);
        Assert.False(declined.IsCompleted);
        // The message carries the link count, and the task waits for one of the two commands.
        Assert.Contains("2 apps", sheet.ShutdownMessage);
        sheet.CancelShutdownCommand.Execute(null);
        Assert.False(await declined);
        Assert.False(sheet.IsVisible);

        var confirmed = service.ConfirmShutdownAsync(1);
        sheet.ConfirmShutdownCommand.Execute(null);
        Assert.True(await confirmed);
    }

    private sealed class QueuedDiagnostics(params StartupDiagnosticsResult[] results) : IStartupDiagnosticsService
    {
        private readonly Queue<StartupDiagnosticsResult> _results = new(results);

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException once the queued results run out.
        /// </summary>
        public Task<StartupDiagnosticsResult> RunAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(_results.Dequeue());
    }

    private sealed class RecordingClipboard : IClipboardService
    {
        public string? Text { get; private set; }

        public Task CopyAsync(string text)
        {
            Text = text;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an empty string when nothing has been copied.
        /// </summary>
        public Task<string> GetTextAsync() => Task.FromResult(Text ?? string.Empty);
    }

    private sealed class NoFolders : IFolderLauncher
    {
        public Task OpenFolderAsync(string path, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("not expected");
    }

    private sealed class NoLogDirectory : ISupportLogDirectoryProvider
    {
        public string GetLogDirectory() => throw new InvalidOperationException("not expected");
    }
}

/// <summary>
/// Points app data at a given folder. Separate instances over one folder behave like separate app
/// runs sharing saved state.
/// </summary>
internal sealed class TempAppData(string directory) : IAppDataPathProvider
{
    public string GetAppDataDirectory() => directory;
}

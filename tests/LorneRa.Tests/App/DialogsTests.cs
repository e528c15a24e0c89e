/*
 * Exercises the password, link-lifetime, QR code and public-link info dialogs through their view
 * models and view services, with real domain services underneath and small in-file implementations
 * of the clock, dispatcher, clipboard and preferences. Each dialog is opened with ShowAsync or
 * Show, driven by setting view-model properties and running commands, and then judged by its
 * returned result or its visibility. The lifetime test hands the dialog's policy to
 * PublicLinkExpirationScheduler on a clock that moves only when told, so expiry can be stepped
 * minute by minute. The verification test feeds a readiness service with scripted answers into a
 * health monitor and checks the order in which the controller's callbacks fire.
 */
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Models.Preferences;
using LorneRa.App.Services.AppLinks;
using LorneRa.App.ViewModels;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;
using IPublicLinkReadinessService = LorneRa.Core.Interfaces.Tunnel.IPublicLinkReadinessService;
using PublicLinkVerificationFailureReason = LorneRa.Core.Models.Tunnel.PublicLinkVerificationFailureReason;

namespace LorneRa.Tests.App;

public sealed class DialogsTests
{
    private const string Url = "https://quiet-river.trycloudflare.com";
    /// <summary>
    /// Upper bound for waiting on asynchronous events, so a broken schedule or monitor fails the
    /// test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Password_dialog_gives_a_protection_that_accepts_only_its_password()
    {
        // The same protection service later checks passwords against the result, so the hash it
        // builds and the check it runs agree.
        var protectionService = new TunnelPasswordProtectionService(new TunnelPasswordAttemptPolicy(), new TunnelPasswordSessionPolicy());
        var viewModel = new PasswordProtectionViewModel(
            protectionService, new TunnelPasswordPolicy(), new TunnelPasswordSessionPolicy(), new Preferences(), new Clipboard());
        var dialog = new PasswordProtectionViewService(viewModel);

        var pending = dialog.ShowAsync(new PasswordProtectionRequest { Port = 3000 });
        viewModel.SelectProtectedModeCommand.Execute(null);
        // "short" fails the password policy: Done is disabled and the validation error shows until
        // a longer password is typed.
        viewModel.Password = "short";
        Assert.False(viewModel.DoneCommand.CanExecute(null));
        Assert.True(viewModel.HasPasswordValidationError);
        viewModel.Password = "correct horse";
        viewModel.SelectedMaxFailedAttempts = 5;
        // Picks the 60-minute option, which the result reports as a one-hour session.
        viewModel.SelectedSessionDuration = viewModel.SessionDurationOptions.Single(option => option.Minutes == 60);
        await viewModel.DoneCommand.ExecuteAsync(null);
        var result = await pending;

        Assert.False(viewModel.IsVisible);
        Assert.Equal("correct horse", result.Password);
        Assert.Equal(5, result.Protection.MaxFailedAttempts);
        Assert.Equal(TimeSpan.FromHours(1), result.Protection.AccessSessionDuration);
        // Only the chosen password verifies against the stored hash.
        Assert.True(protectionService.Verify("correct horse", result.Protection));
        Assert.False(protectionService.Verify("wrong horse", result.Protection));

        // Reopened with a blank field, the stored password is kept and only the limits change.
        pending = dialog.ShowAsync(new PasswordProtectionRequest { Port = 3000, CurrentProtection = result.Protection, CurrentPassword = "correct horse" });
        // A blank field on reopening keeps the existing hash and returns the current password, so
        // only the attempt limit changes, here to 7.
        viewModel.Password = string.Empty;
        viewModel.SelectedMaxFailedAttempts = 7;
        await viewModel.DoneCommand.ExecuteAsync(null);
        var kept = await pending;
        Assert.Equal(result.Protection.PasswordHash, kept.Protection.PasswordHash);
        Assert.Equal(7, kept.Protection.MaxFailedAttempts);
        Assert.Equal("correct horse", kept.Password);

        // Cancelling gives null; choosing Open gives the disabled protection.
        pending = dialog.ShowAsync(new PasswordProtectionRequest { Port = 3000, CurrentProtection = kept.Protection });
        // Cancel completes the dialog with null rather than a result.
        viewModel.CancelCommand.Execute(null);
        Assert.Null(await pending);
        pending = dialog.ShowAsync(new PasswordProtectionRequest { Port = 3000, CurrentProtection = kept.Protection });
        viewModel.SelectOpenModeCommand.Execute(null);
        await viewModel.DoneCommand.ExecuteAsync(null);
        var open = await pending;
        // Open mode returns the shared Disabled instance and no password.
        Assert.Same(TunnelPasswordProtection.Disabled, open.Protection);
        Assert.Null(open.Password);

        // Leaving protected mode forgets the password, so coming back needs a new one.
        pending = dialog.ShowAsync(new PasswordProtectionRequest { Port = 3000, CurrentProtection = kept.Protection, CurrentPassword = "correct horse" });
        // Switching to open and back clears the password, so Done stays disabled until a new one
        // is entered.
        viewModel.SelectOpenModeCommand.Execute(null);
        viewModel.SelectProtectedModeCommand.Execute(null);
        Assert.False(viewModel.DoneCommand.CanExecute(null));
        Assert.True(viewModel.HasPasswordValidationError);
        viewModel.CancelCommand.Execute(null);
        Assert.Null(await pending);
    }

    [Fact]
    public async Task Lifetime_dialog_gives_a_policy_whose_schedule_stops_the_link()
    {
        // The policy service and the scheduler share this clock, so both the expiry time and the
        // timer use the same manual time.
        var time = new ManualTimeProvider();
        var scheduler = new PublicLinkExpirationScheduler(new PublicLinkExpirationPolicyService(time), time);
        var viewModel = new LinkLifetimeViewModel(new Preferences());
        var dialog = new LinkLifetimeViewService(viewModel);

        var pending = dialog.ShowAsync(new LinkLifetimeRequest { Port = 3000 });
        viewModel.SelectExpiresModeCommand.Execute(null);
        viewModel.SelectedExpirationPreset = viewModel.ExpirationPresetOptions.Single(option => option.Kind == LinkLifetimePresetKind.Custom);
        // Custom fields of 5 minutes, 1 hour and 0 days make 5 + 60 = 65 minutes, the duration
        // asserted below.
        viewModel.ExpirationMinutesText = "5";
        viewModel.ExpirationHoursText = "1";
        viewModel.ExpirationDaysText = "0";
        await viewModel.ApplyCommand.ExecuteAsync(null);
        var result = await pending;

        Assert.NotNull(result);
        Assert.Equal(TimeSpan.FromMinutes(65), result.Settings.ExpirationPolicy.Duration);
        var stopped = 0;
        // The callback only counts how many times the link would be stopped.
        using var lease = scheduler.Schedule(result.Settings.ExpirationPolicy, _ =>
        {
            Interlocked.Increment(ref stopped);
            return Task.CompletedTask;
        });
        Assert.NotNull(lease);
        // The lease ends exactly 65 minutes after the manual clock's current time.
        Assert.Equal(time.GetUtcNow() + TimeSpan.FromMinutes(65), lease.ExpiresAtUtc);

        // After 64 minutes the timer is not yet due; the next minute makes it due, Advance fires
        // it and Expired completes.
        time.Advance(TimeSpan.FromMinutes(64));
        Assert.Equal(0, stopped);
        time.Advance(TimeSpan.FromMinutes(1));
        await lease.Expired.WaitAsync(Wait);
        Assert.Equal(1, stopped);

        // A preset overwrites the custom fields; cancelling gives null; Open schedules nothing.
        pending = dialog.ShowAsync(new LinkLifetimeRequest { Port = 3000, CurrentSettings = result.Settings });
        // Choosing the one-hour preset rewrites the custom fields to 0 minutes, 1 hour and 0 days.
        viewModel.SelectedExpirationPreset = viewModel.ExpirationPresetOptions.Single(option => option.Kind == LinkLifetimePresetKind.OneHour);
        Assert.Equal(("0", "1", "0"), (viewModel.ExpirationMinutesText, viewModel.ExpirationHoursText, viewModel.ExpirationDaysText));
        viewModel.CancelCommand.Execute(null);
        Assert.Null(await pending);
        pending = dialog.ShowAsync(new LinkLifetimeRequest { Port = 3000, CurrentSettings = result.Settings });
        viewModel.SelectOpenModeCommand.Execute(null);
        await viewModel.ApplyCommand.ExecuteAsync(null);
        var open = await pending;
        Assert.Same(PublicLinkExpirationPolicy.None, open!.Settings.ExpirationPolicy);
        // The no-expiry policy makes Schedule return null, so no lease or timer is created.
        Assert.Null(scheduler.Schedule(open.Settings.ExpirationPolicy, _ => Task.CompletedTask));
    }

    [Fact]
    public void Qr_sheet_shows_a_square_png_of_the_link()
    {
        byte[]? shown = null;
        // The view model passes the generated image bytes to this callback; the test captures them
        // and returns null.
        var viewModel = new QrCodeViewModel(new QrCodeImageService(), png =>
        {
            shown = png;
            return null;
        });
        // InlineDispatcher runs posted work at once, so Show's effects are visible on the next
        // line.
        var sheet = new QrCodeViewService(viewModel, new InlineDispatcher());

        sheet.Show(new QrCodeRequest { PublicUrl = Url, Port = 3000, AppName = "Vite" });
        Assert.True(viewModel.IsVisible);
        Assert.Equal("Port 3000", viewModel.PortText);

        var png = shown!;
        // The first eight bytes of the image must equal a fixed header.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        // A different link produces different bytes, so the image depends on the URL.
        Assert.NotEqual(png, new QrCodeImageService().CreatePng("https://other.trycloudflare.com"));

        // Hiding another link leaves the sheet open, while the same link in upper case closes it,
        // so the comparison ignores case.
        sheet.Hide("https://other.trycloudflare.com");
        Assert.True(viewModel.IsVisible);
        sheet.Hide(Url.ToUpperInvariant());
        Assert.False(viewModel.IsVisible);
    }

    [Fact]
    public async Task Verification_closes_the_info_sheet_once_the_link_is_reached()
    {
        // Calls 1 and 2 answer unverified and call 3 answers verified.
        var readiness = new ScriptedReadiness(verifyOnCall: 3);
        var infoViewModel = new PublicLinkInfoViewModel();
        var info = new PublicLinkInfoService(infoViewModel, new InlineDispatcher());
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // controller's callback.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var events = new List<string>();
        using var controller = CreateController(readiness);

        // Wired as AppLinkService wires it: pending shows the "still checking" sheet, its end hides it.
        controller.Start(new PublicLinkVerificationRequest
        {
            PublicUrl = Url,
            IsPasswordProtected = true,
            VerificationResultReceived = (_, result) => events.Add(result.IsVerified ? "verified" : "failed"),
            VerificationPendingChanged = (url, isPending) =>
            {
                // Pending true opens the info sheet; pending false hides it for that URL, which is
                // what leaves it closed at the end.
                events.Add(isPending ? "pending" : "reached");
                if (isPending)
                {
                    info.Show(new PublicLinkInfoRequest { PublicUrl = url });
                    Assert.True(infoViewModel.IsVisible);
                }
                else
                {
                    info.Hide(url);
                }
            },
            VerificationCompleted = (_, isVerified) => completed.TrySetResult(isVerified)
        });

        Assert.True(await completed.Task.WaitAsync(Wait));
        Assert.False(infoViewModel.IsVisible);
        // First check fails, pending starts, second check fails, third verifies, then pending ends
        // and the sheet is hidden.
        Assert.Equal(["failed", "pending", "failed", "verified", "reached"], events);
        // The password flag from the request is passed through to the readiness check.
        Assert.True(readiness.LastRequest!.IsPasswordProtected);
    }

    private static PublicLinkVerificationController CreateController(ScriptedReadiness readiness)
    {
        // The same 10 ms value for both delay arguments keeps the three scripted checks fast.
        var delay = TimeSpan.FromMilliseconds(10);
        return new PublicLinkVerificationController(
            new PublicLinkHealthMonitor(readiness, NullLogger<PublicLinkHealthMonitor>.Instance, delay, delay));
    }

    /// <summary>
    /// Answers unverified until the given call, which is verified.
    /// </summary>
    private sealed class ScriptedReadiness(int verifyOnCall) : IPublicLinkReadinessService
    {
        private int _calls;

        public int Calls => Volatile.Read(ref _calls);

        public PublicLinkReadinessRequest? LastRequest { get; private set; }

        public Task<PublicLinkVerificationResult> VerifyAsync(PublicLinkReadinessRequest request, CancellationToken cancellationToken = default)
        {
            LastRequest = request;
            // Counts calls atomically; from the call numbered verifyOnCall onward the answer is
            // verified, before that unverified with a DNS failure.
            var call = Interlocked.Increment(ref _calls);
            return Task.FromResult(call >= verifyOnCall
                ? PublicLinkVerificationResult.Verified("ok", PublicLinkDnsResult.NotChecked, new PublicLinkHttpResult { Succeeded = true, StatusCode = 200 })
                : PublicLinkVerificationResult.Unverified(PublicLinkVerificationFailureReason.SystemDnsFailed, "not yet", "NXDOMAIN", PublicLinkDnsResult.NotChecked));
        }
    }

    /// <summary>
    /// A clock that moves only when told; due timers fire on Advance.
    /// </summary>
    private sealed class ManualTimeProvider : TimeProvider
    {
        private readonly List<ManualTimer> _timers = [];
        /// <summary>
        /// A fixed starting instant, so nothing depends on the real clock.
        /// </summary>
        private DateTimeOffset _now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow()
        {
            // Read under the same lock Advance and the timers use, so a read never sees a
            // half-applied change.
            lock (_timers) return _now;
        }

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new ManualTimer(this, callback, state);
            // Change registers the timer only when its due time is finite.
            timer.Change(dueTime, period);
            return timer;
        }

        public void Advance(TimeSpan by)
        {
            List<ManualTimer> due;
            lock (_timers)
            {
                // Moves time forward and removes every timer now due so each fires once; a fired
                // timer is not re-added, so its period is never repeated.
                _now += by;
                due = _timers.Where(timer => timer.DueAt <= _now).ToList();
                _timers.RemoveAll(due.Contains);
            }

            // Callbacks run after the lock is released, so the clock and timers are not held while
            // they run.
            foreach (var timer in due)
            {
                timer.Fire();
            }
        }

        private sealed class ManualTimer(ManualTimeProvider owner, TimerCallback callback, object? state) : ITimer
        {
            public DateTimeOffset DueAt { get; private set; }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                lock (owner._timers)
                {
                    // Removing first makes a new due time replace the old one; InfiniteTimeSpan
                    // leaves the timer stopped.
                    owner._timers.Remove(this);
                    if (dueTime != Timeout.InfiniteTimeSpan)
                    {
                        // The due time is relative to the manual clock, not to real time.
                        DueAt = owner._now + dueTime;
                        owner._timers.Add(this);
                    }
                }

                return true;
            }

            public void Fire() => callback(state);

            public void Dispose()
            {
                // Disposal unregisters the timer so Advance never fires it.
                lock (owner._timers) owner._timers.Remove(this);
            }

            public ValueTask DisposeAsync()
            {
                Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs every action synchronously on the calling thread.
        /// </summary>
        public void Post(Action action) => action();
    }

    private sealed class Clipboard : IClipboardService
    {
        public Task CopyAsync(string text) => Task.CompletedTask;

        public Task<string> GetTextAsync() => Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Holds the saved dialog defaults in memory.
    /// </summary>
    private sealed class Preferences : IAppUserPreferenceService
    {
        /// <summary>
        /// Starting values 3 and 30 match the fallbacks asserted in the preferences store test.
        /// </summary>
        private int _attempts = 3;
        private int _sessionMinutes = 30;
        /// <summary>
        /// Starts on the fifteen-minute preset with its fields 15, 0 and 0.
        /// </summary>
        private (LinkLifetimePresetKind Preset, int Minutes, int Hours, int Days) _lifetime = (LinkLifetimePresetKind.FifteenMinutes, 15, 0, 0);

        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Members the dialogs do not need here return defaults and ignore writes; only the
        /// password and lifetime setters keep their values.
        /// </summary>
        public AppPublishMode GetPreferredPublishMode() => default;
        public int GetPreferredPasswordMaxFailedAttempts() => _attempts;
        public int GetPreferredPasswordSessionMinutes() => _sessionMinutes;
        public LinkLifetimePresetKind GetPreferredLinkLifetimePreset() => _lifetime.Preset;
        public int GetPreferredLinkLifetimeMinutes() => _lifetime.Minutes;
        public int GetPreferredLinkLifetimeHours() => _lifetime.Hours;
        public int GetPreferredLinkLifetimeDays() => _lifetime.Days;
        public Task<BrowserPreference> GetPreferredBrowserAsync(CancellationToken cancellationToken = default) => Task.FromResult<BrowserPreference>(default);
        public Task SetPreferredBrowserAsync(BrowserPreference browser, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<TrayWindowPlacement> GetTrayWindowPlacementAsync(CancellationToken cancellationToken = default) => Task.FromResult<TrayWindowPlacement>(default);
        public Task SetTrayWindowPlacementAsync(TrayWindowPlacement placement, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<double> GetTrayWindowEdgeOffsetDipAsync(CancellationToken cancellationToken = default) => Task.FromResult(0d);
        public Task SetTrayWindowEdgeOffsetDipAsync(double edgeOffsetDip, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<int> GetSnakeBestScoreAsync(CancellationToken cancellationToken = default) => Task.FromResult(0);
        public Task RecordSnakeBestScoreAsync(int score, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SetPreferredPublishModeAsync(AppPublishMode mode, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task SetPreferredPasswordMaxFailedAttemptsAsync(int maxFailedAttempts, CancellationToken cancellationToken = default)
        {
            // Kept in memory so a later Get returns what was set.
            _attempts = maxFailedAttempts;
            return Task.CompletedTask;
        }

        public Task SetPreferredPasswordSessionMinutesAsync(int minutes, CancellationToken cancellationToken = default)
        {
            _sessionMinutes = minutes;
            return Task.CompletedTask;
        }

        public Task SetPreferredLinkLifetimeAsync(LinkLifetimePresetKind preset, int minutes, int hours, int days, CancellationToken cancellationToken = default)
        {
            // The preset and its three fields are stored together, so the getters always return
            // one consistent choice.
            _lifetime = (preset, minutes, hours, days);
            return Task.CompletedTask;
        }
    }
}

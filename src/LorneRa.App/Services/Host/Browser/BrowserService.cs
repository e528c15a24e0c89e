/*
 * Opens a URL in the user's preferred browser, falls back to the system default handler, and asks
 * the shell to dismiss itself once a launch succeeds. OpenAsync reads the preference, builds a
 * platform-specific ProcessStartInfo through the Create*Launch helpers, and hands it with a wait
 * flag to a BrowserProcessStarter delegate. The public constructor wires in the real
 * StartProcessAsync and the detected platform, while the internal constructors take an injected
 * starter and platform. Dismissal is requested at most once per call, and only after a starter
 * reports success.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Preferences;

namespace LorneRa.App.Services.Host.Browser
{
    public sealed class BrowserService : IBrowserService
    {
        /// <summary>
        /// Sent as the source of every dismissal request this service makes.
        /// </summary>
        private const string ShellDismissalSource = "Browser";
        private readonly IAppUserPreferenceService _preferences;
        private readonly IShellDismissalRequester _shellDismissalRequester;
        private readonly BrowserProcessStarter _processStarter;
        private readonly BrowserPlatform _platform;

        /// <summary>
        /// Uses the real process starter and the platform detected at construction, which stays
        /// fixed for the instance's lifetime.
        /// </summary>
        public BrowserService(
            IAppUserPreferenceService preferences,
            IShellDismissalRequester shellDismissalRequester)
            : this(
                preferences,
                shellDismissalRequester,
                StartProcessAsync,
                GetCurrentPlatform())
        {
        }

        /// <summary>
        /// This constructor and the next use the no-op requester, so launches through them never
        /// request dismissal.
        /// </summary>
        internal BrowserService(
            IAppUserPreferenceService preferences,
            BrowserProcessStarter processStarter)
            : this(
                preferences,
                NullShellDismissalRequester.Instance,
                processStarter,
                GetCurrentPlatform())
        {
        }

        internal BrowserService(
            IAppUserPreferenceService preferences,
            BrowserProcessStarter processStarter,
            BrowserPlatform platform)
            : this(
                preferences,
                NullShellDismissalRequester.Instance,
                processStarter,
                platform)
        {
        }

        /// <summary>
        /// All constructors end here, and there are no null checks, so a null argument fails only
        /// when it is first used.
        /// </summary>
        internal BrowserService(
            IAppUserPreferenceService preferences,
            IShellDismissalRequester shellDismissalRequester,
            BrowserProcessStarter processStarter,
            BrowserPlatform platform)
        {
            _preferences = preferences;
            _shellDismissalRequester = shellDismissalRequester;
            _processStarter = processStarter;
            _platform = platform;
        }

        public async Task OpenAsync(string url)
        {
            // Null, empty or whitespace input returns before preferences are read or any process
            // starts.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            var browser = await _preferences.GetPreferredBrowserAsync().ConfigureAwait(false);

            // The fallback runs only when the preferred launch returns false, for example when the
            // real starter catches an exception for a missing executable.
            if (await TryOpenPreferredAsync(url, browser).ConfigureAwait(false))
            {
                RequestShellDismissal(url);
                return;
            }

            // If both attempts fail, the method returns quietly, because the real starter turns
            // every exception into false.
            if (await TryOpenSystemDefaultAsync(url).ConfigureAwait(false))
            {
                RequestShellDismissal(url);
            }
        }

        private Task<bool> TryOpenPreferredAsync(
            string url,
            Models.Preferences.BrowserPreference browser)
        {
            var launch = CreatePreferredLaunch(url, browser, _platform);
            return _processStarter(launch.StartInfo, launch.WaitForExit);
        }

        private Task<bool> TryOpenSystemDefaultAsync(string url)
        {
            var launch = CreateSystemDefaultLaunch(url, _platform);
            return _processStarter(launch.StartInfo, launch.WaitForExit);
        }

        private static BrowserLaunchAttempt CreatePreferredLaunch(
            string url,
            Models.Preferences.BrowserPreference browser,
            BrowserPlatform platform)
        {
            // On macOS, open -a is awaited, so a non-zero exit from open counts as failure and
            // triggers the fallback.
            if (platform == BrowserPlatform.MacOS)
            {
                // Any value other than Chrome or Edge, including an undefined enum value, maps to
                // Firefox.
                var appName = browser switch
                {
                    Models.Preferences.BrowserPreference.Chrome => "Google Chrome",
                    Models.Preferences.BrowserPreference.Edge => "Microsoft Edge",
                    _ => "Firefox",
                };

                return new BrowserLaunchAttempt(
                    CreateMacOpenStartInfo(appName, url),
                    WaitForExit: true);
            }

            // Linux starts the browser command directly and does not wait, so only a failure to
            // start it counts as failure.
            if (platform == BrowserPlatform.Linux)
            {
                var command = browser switch
                {
                    Models.Preferences.BrowserPreference.Chrome => "google-chrome",
                    Models.Preferences.BrowserPreference.Edge => "microsoft-edge",
                    _ => "firefox",
                };

                return new BrowserLaunchAttempt(
                    CreateCommandStartInfo(command, url, useShellExecute: false),
                    WaitForExit: false);
            }

            // Windows uses the same mapping but launches the executable name with shell execution.
            var windowsCommand = browser switch
            {
                Models.Preferences.BrowserPreference.Chrome => "chrome.exe",
                Models.Preferences.BrowserPreference.Edge => "msedge.exe",
                _ => "firefox.exe",
            };

            return new BrowserLaunchAttempt(
                CreateCommandStartInfo(windowsCommand, url, useShellExecute: true),
                WaitForExit: false);
        }

        private static BrowserLaunchAttempt CreateSystemDefaultLaunch(
            string url,
            BrowserPlatform platform)
        {
            // On Windows, the URL itself is the FileName under shell execution, so the shell opens
            // it with its registered handler; only the macOS open call is awaited.
            return platform switch
            {
                BrowserPlatform.MacOS => new BrowserLaunchAttempt(
                    CreateCommandStartInfo("open", url, useShellExecute: false),
                    WaitForExit: true),
                BrowserPlatform.Linux => new BrowserLaunchAttempt(
                    CreateCommandStartInfo("xdg-open", url, useShellExecute: false),
                    WaitForExit: false),
                _ => new BrowserLaunchAttempt(
                    new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true,
                    },
                    WaitForExit: false),
            };
        }

        private static ProcessStartInfo CreateCommandStartInfo(
            string command,
            string url,
            bool useShellExecute)
        {
            // ArgumentList passes the URL as one argument, so spaces or quotes in it are not split
            // into extra arguments.
            return new ProcessStartInfo
            {
                FileName = command,
                UseShellExecute = useShellExecute,
                ArgumentList = { url },
            };
        }

        /// <summary>
        /// Every platform that is neither macOS nor Linux is treated as Windows.
        /// </summary>
        private static BrowserPlatform GetCurrentPlatform()
        {
            if (OperatingSystem.IsMacOS())
            {
                return BrowserPlatform.MacOS;
            }

            if (OperatingSystem.IsLinux())
            {
                return BrowserPlatform.Linux;
            }

            return BrowserPlatform.Windows;
        }

        private void RequestShellDismissal(string url)
        {
            _shellDismissalRequester.RequestDismissal(
                new ShellDismissalRequest(ShellDismissalSource, url));
        }

        /// <summary>
        /// Returns true when the launch counts as successful; waitForExit says whether the exit
        /// code should decide that.
        /// </summary>
        internal delegate Task<bool> BrowserProcessStarter(
            ProcessStartInfo startInfo,
            bool waitForExit);

        /// <summary>
        /// Pairs the start info with whether its exit code decides success.
        /// </summary>
        private sealed record BrowserLaunchAttempt(
            ProcessStartInfo StartInfo,
            bool WaitForExit);

        /// <summary>
        /// Ignores every request, so services built through the internal constructors never dismiss
        /// the shell.
        /// </summary>
        private sealed class NullShellDismissalRequester : IShellDismissalRequester
        {
            public static NullShellDismissalRequester Instance { get; } = new();

            public void RequestDismissal(ShellDismissalRequest request)
            {
            }
        }

        /// <summary>
        /// The app name is a separate argument after -a, so a name with spaces such as "Google
        /// Chrome" stays intact.
        /// </summary>
        private static ProcessStartInfo CreateMacOpenStartInfo(
            string appName,
            string url)
        {
            return new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { "-a", appName, url },
            };
        }

        private static async Task<bool> StartProcessAsync(
            ProcessStartInfo startInfo,
            bool waitForExit)
        {
            try
            {
                using var process = Process.Start(startInfo);
                // Process.Start returns null when the shell hands the request to an already
                // running process; the URL was still opened, so this counts as a launch.
                if (process == null)
                {
                    return true;
                }

                // Without waiting, success means only that the process started.
                if (!waitForExit)
                {
                    return true;
                }

                // For example, open exiting with 0 gives true, and any other code gives false,
                // which sends OpenAsync to the fallback.
                await process.WaitForExitAsync().ConfigureAwait(false);
                return process.ExitCode == 0;
            }
            catch
            {
                // Any exception from starting or waiting, such as a missing executable, becomes
                // false instead of propagating.
                return false;
            }
        }
    }
}

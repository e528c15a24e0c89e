/*
 * Drives the custom URL wizard through its view models and view service against a loopback fake of
 * the Cloudflare API, covering token entry, zone and hostname steps, publish failure and retry,
 * restarting a stopped link, and how hostname check results are shown. CustomDomainChain.Create
 * builds the provider over the fake, an in-memory credential store and a recording tunnel service,
 * and the wizard and CustomUrlViewService share that provider. Most tests start ShowAsync without
 * awaiting it, poll CurrentStep until the expected step type appears, set its fields and press
 * Continue, and await the shown task only once the wizard has published. Dispose closes the wizard
 * and then stops the fake API.
 */
using System.Text.Json.Nodes;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Models.AppLinks;
using LorneRa.App.Services.AppLinks;
using LorneRa.App.ViewModels.CustomUrls;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;
using LorneRa.Tests.Hosting;

namespace LorneRa.Tests.App;

/// <summary>
/// The custom URL wizard driven through its view models, on the real Cloudflare provider chain
/// against the in-test loopback Cloudflare fake (FakeCloudflareApi: zone example.com).
/// </summary>
public sealed class CustomUrlWizardTests : IDisposable
{
    /// <summary>
    /// Shared request for most tests; its port 3000 reappears in the result and tunnel assertions.
    /// </summary>
    private static readonly CustomUrlRequest Request = new()
    {
        StableKey = "app-key", AppName = "My App", OriginUrl = "http://127.0.0.1:3000", Port = 3000,
    };

    private readonly FakeCloudflareApi _api = new();
    private readonly MemoryCredentialStore _credentials = new();
    private readonly RecordingManagedTunnelService _tunnels = new();
    private readonly CustomUrlViewModel _wizard;
    private readonly CustomUrlViewService _service;

    public CustomUrlWizardTests()
    {
        // The second element of the tuple is not needed here.
        var (provider, _) = CustomDomainChain.Create(_api.BaseUri, _credentials, _tunnels);
        _wizard = new CustomUrlViewModel(provider, new NoClipboard());
        _service = new CustomUrlViewService(_wizard, provider);
    }

    public void Dispose()
    {
        // Closing the wizard cancels any ShowAsync still pending, as the stop-and-close test
        // shows, before the fake API is disposed.
        _wizard.Close();
        _api.Dispose();
    }

    [Fact]
    public async Task Wizard_takes_a_token_lists_zones_checks_a_hostname_and_returns_the_custom_link()
    {
        // Kept as a task: ShowAsync completes only when the wizard publishes, so it is awaited
        // after the steps are driven.
        var shown = _service.ShowAsync(Request);
        Assert.True(_wizard.IsVisible);

        var tokenStep = await StepAsync<CustomUrlTokenStepViewModel>();
        tokenStep.ApiToken = FakeCloudflareApi.ValidToken;
        await ContinueAsync();

        // The label "My_App" ends up as myapp in the published hostname, as the asserted URL
        // shows.
        await PickZoneAndPublishAsync("My_App");

        var result = await shown;
        Assert.Equal(("cloudflare", "https://myapp.example.com", 3000), (result.ProviderId, result.PublicUrl, result.Port));
        // The token is saved under the provider id only after the API accepted it.
        Assert.Equal(FakeCloudflareApi.ValidToken, _credentials.Tokens["cloudflare"]);
        var started = Assert.Single(_tunnels.Started);
        Assert.Equal((3000, "https://myapp.example.com"), (started.Port, started.PublicUrl));
        Assert.Equal("https://myapp.example.com",
            Assert.IsType<CustomUrlSuccessStepViewModel>(_wizard.CurrentStep).PublishedUrl);

        _wizard.CloseCommand.Execute(null);
        Assert.False(_wizard.IsVisible);
    }

    [Fact]
    public async Task Rejected_token_shows_its_error_on_the_token_step()
    {
        _ = _service.ShowAsync(Request);
        var tokenStep = await StepAsync<CustomUrlTokenStepViewModel>();
        tokenStep.ApiToken = "wrong-token";

        await ContinueAsync();

        // A rejected token keeps the same step instance, leaves Continue enabled so the user can
        // try again, and stores no credential.
        Assert.Same(tokenStep, _wizard.CurrentStep);
        // Cloudflare's own error text for the rejected token.
        Assert.Equal("Authentication error", tokenStep.TokenStatusMessage);
        Assert.True(tokenStep.ShowTokenErrorDot);
        Assert.True(_wizard.ContinueCommand.CanExecute(null));
        Assert.Empty(_credentials.Tokens);
    }

    [Fact]
    public async Task Failed_publish_shows_the_error_step_and_retry_publishes_again()
    {
        // With a token already saved, the wizard opens at the zone step instead of the token step.
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        // Makes the recording tunnel service fail its start, so publishing ends on the error step.
        _tunnels.FailStart = true;
        var shown = _service.ShowAsync(Request);

        await PickZoneAndPublishAsync("app");

        var error = Assert.IsType<CustomUrlErrorStepViewModel>(_wizard.CurrentStep);
        Assert.Equal("cloudflared did not connect", error.ErrorMessage);
        Assert.False(shown.IsCompleted);
        // The failed start leaves no tunnel registered at the fake API.
        Assert.Empty(_api.Tunnels);

        _tunnels.FailStart = false;
        // On the error step Continue retries the publish, and the original ShowAsync task then
        // completes with the link.
        await ContinueAsync();

        Assert.Equal("https://app.example.com", (await shown).PublicUrl);
    }

    [Fact]
    public async Task Stopped_custom_url_is_started_again_without_the_steps_and_closing_early_cancels()
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        var first = _service.ShowAsync(Request);
        await PickZoneAndPublishAsync("app");
        await first;
        await _service.StopAsync(3000);
        Assert.Equal([3000], _tunnels.Deactivated);

        // Awaited directly: the stopped link is started again without any steps, giving a second
        // tunnel start but still a single tunnel at the fake API.
        var again = await _service.ShowAsync(Request);

        Assert.Equal("https://app.example.com", again.PublicUrl);
        Assert.Equal(2, _tunnels.Started.Count);
        Assert.Single(_api.Tunnels);

        // A different key and port have no link to restart, so this request opens at the zone
        // step; closing there cancels the task and clears CurrentStep.
        var other = _service.ShowAsync(new CustomUrlRequest { StableKey = "other", Port = 4000 });
        await StepAsync<CustomUrlZoneStepViewModel>();
        _wizard.CloseCommand.Execute(null);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => other);
        Assert.Null(_wizard.CurrentStep);
    }

    /// <summary>
    /// A revoked saved token shows a prompt to enter a new one, while a credential store that fails
    /// to read shows no message; both land on the token step.
    /// </summary>
    [Theory]
    [InlineData(true, false, "Cloudflare no longer accepts the saved token. Enter a new one.")]
    [InlineData(false, true, null)]
    public async Task Revoked_or_unreadable_saved_token_leads_back_to_the_token_step(
        bool revoked, bool storageFails, string? expectedStatus)
    {
        _credentials.Tokens["cloudflare"] = FakeCloudflareApi.ValidToken;
        _api.TokenRevoked = revoked;
        _credentials.FailReads = storageFails;

        _ = _service.ShowAsync(Request);

        var tokenStep = await StepAsync<CustomUrlTokenStepViewModel>();
        Assert.Equal(expectedStatus, tokenStep.TokenStatusMessage);
    }

    /// <summary>
    /// Each row gives the provider's status (null makes the provider throw), the expected message
    /// and which of the available, unavailable and invalid flags are set; only Available allows
    /// Continue.
    /// </summary>
    [Theory]
    [InlineData(CustomDomainHostnameCheckStatus.Available, "Hostname available.", true, false, false)]
    [InlineData(CustomDomainHostnameCheckStatus.ExternallyManaged, "This hostname is already in use.", false, true, false)]
    [InlineData(CustomDomainHostnameCheckStatus.ManagedByLorneRa, "This hostname is already managed by LorneRa.", false, true, false)]
    [InlineData(CustomDomainHostnameCheckStatus.Invalid, "Use letters, numbers, hyphens, or dots.", false, false, true)]
    [InlineData(CustomDomainHostnameCheckStatus.Error, "Cloudflare token is required.", false, false, true)]
    [InlineData(null, "Failed to check hostname right now.", false, false, true)]
    public async Task Hostname_step_maps_each_status_to_its_message_and_publish_state(
        CustomDomainHostnameCheckStatus? status, string message, bool available, bool unavailable, bool invalid)
    {
        var zone = new CustomDomainZoneViewModel(new CustomDomainZone("z1", "example.com", "a1", "Acme"));
        using var step = new CustomUrlHostnameStepViewModel(new HostnameCheckProvider(status, message), zone);

        // Setting the label starts the check straight away, so IsHostnameChecking is true until
        // the provider answers.
        step.HostnameLabel = "app";
        Assert.True(step.IsHostnameChecking);
        await UntilAsync(() => !step.IsHostnameChecking);

        Assert.Equal(message, step.HostnameStatusMessage);
        Assert.Equal((available, unavailable, invalid), (step.IsHostnameAvailable, step.IsHostnameUnavailable, step.HasHostnameValidationError));
        Assert.Equal(available, step.CanContinue);
    }

    private async Task PickZoneAndPublishAsync(string label)
    {
        var zoneStep = await StepAsync<CustomUrlZoneStepViewModel>();
        // Continue stays disabled until a zone is selected.
        Assert.False(_wizard.ContinueCommand.CanExecute(null));
        zoneStep.SelectedZone = Assert.Single(zoneStep.Zones);
        await ContinueAsync();

        var hostnameStep = await StepAsync<CustomUrlHostnameStepViewModel>();
        hostnameStep.HostnameLabel = label;
        // Continue is enabled only once the asynchronous hostname check reports the name
        // available, so the helper waits for it.
        await UntilAsync(() => _wizard.ContinueCommand.CanExecute(null));
        await ContinueAsync();
    }

    private async Task ContinueAsync()
    {
        // Asserting CanExecute first makes a test fail at the step that was not ready.
        Assert.True(_wizard.ContinueCommand.CanExecute(null));
        await _wizard.ContinueCommand.ExecuteAsync(null);
    }

    private async Task<T> StepAsync<T>() where T : CustomUrlStepViewModel
    {
        // Steps change asynchronously, so the helper waits for the wanted type before casting.
        await UntilAsync(() => _wizard.CurrentStep is T);
        return (T)_wizard.CurrentStep!;
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls every 20 ms for up to 10 seconds, then fails with a message instead of hanging the
        // run.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The wizard did not reach the expected state.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Copies go nowhere and reads return empty text.
    /// </summary>
    private sealed class NoClipboard : IClipboardService
    {
        public Task CopyAsync(string text) => Task.CompletedTask;
        public Task<string> GetTextAsync() => Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Provider for the hostname theory: only CheckHostnameAsync is implemented, and every other
    /// member throws NotSupportedException.
    /// </summary>
    private sealed class HostnameCheckProvider(CustomDomainHostnameCheckStatus? status, string message) : ICustomDomainProvider
    {
        public string Id => CustomDomainProviderIds.Cloudflare;
        public string DisplayName => "Cloudflare";

        public Task<CustomDomainHostnameCheckResult> CheckHostnameAsync(
            CustomDomainZone zone, string hostnameLabel, CancellationToken cancellationToken = default) =>
            status is { } value
                ? Task.FromResult(new CustomDomainHostnameCheckResult(value, hostnameLabel, $"{hostnameLabel}.{zone.Name}", message))
                : throw new HttpRequestException("unreachable");

        public Task<CustomDomainPublishResult?> TryStartExistingAsync(CustomDomainPublishRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> HasSavedCredentialAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CustomDomainCredentialValidationResult> SaveCredentialAsync(string credential, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<CustomDomainZone>> GetZonesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CustomDomainPublishResult> PublishAsync(CustomDomainPublishSelection selection, IProgress<string>? progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task UpdatePasswordProtectionAsync(int port, TunnelPasswordProtection passwordProtection) => throw new NotSupportedException();
        public Task StopAsync(int port) => throw new NotSupportedException();
    }
}

using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Diagnostics;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Proxy;

public sealed class PublicLinkReadinessTests : IDisposable
{
    private const string PublicUrl = "http://ready-link.trycloudflare.com";

    private readonly ProxyTestKit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Fact]
    public async Task A_protected_live_link_verifies_while_visitors_must_sign_in_and_a_stopped_link_fails_over_http()
    {
        // The route is keyed by port 3000, the same key Deactivate uses further down.
        _kit.Proxy.Activate(new TunnelProxyRoute
        {
            Port = 3000,
            PublicUrl = PublicUrl,
            OriginUrl = _kit.App.BaseUrl,
            PasswordProtection = _kit.Passwords.Create("open sesame")
        });
        var readiness = new PublicLinkReadinessService(
            new FakeDns(_ => true),
            new FakeDns(_ => throw new InvalidOperationException("not asked")),
            new HttpClient(await _kit.CreateVisitorHandlerAsync()));
        var request = new PublicLinkReadinessRequest { PublicUrl = PublicUrl, IsPasswordProtected = true };

        var ready = await readiness.VerifyAsync(request);

        // TechnicalDetails is the failure message shown if verification does not pass.
        Assert.True(ready.IsVerified, ready.TechnicalDetails);
        // A 200 on a protected link shows the readiness check gets past the gate that answers a
        // visitor below with 401.
        Assert.Equal(200, ready.HttpResult?.StatusCode);

        // A visitor gets the password page; its form, posted as a browser would, opens the app.
        using var visitor = await _kit.CreateVisitorAsync();
        using var page = await visitor.GetAsync(PublicUrl + "/private");
        var html = await page.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, page.StatusCode);
        // Pulls the form action and every input from the password page. The password input gets
        // the known password, and the other inputs keep their HTML-decoded values, as a browser
        // would post them.
        var action = Regex.Match(html, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value;
        var fields = Regex.Matches(html, "<input type=\"(\\w+)\" name=\"(\\w+)\"(?: value=\"([^\"]*)\")?")
            .ToDictionary(match => match.Groups[2].Value, match => match.Groups[1].Value == "password" ? "open sesame" : WebUtility.HtmlDecode(match.Groups[3].Value));
        using var signIn = await visitor.PostAsync(PublicUrl + action, new FormUrlEncodedContent(fields));
        // Sign-in answers 303 with a Location header and a session cookie.
        Assert.Equal(HttpStatusCode.SeeOther, signIn.StatusCode);
        using var afterSignIn = new HttpRequestMessage(HttpMethod.Get, PublicUrl + signIn.Headers.Location);
        // The cookie handler is off, so only the name=value part of the single Set-Cookie is sent
        // back by hand.
        afterSignIn.Headers.Add("Cookie", signIn.Headers.GetValues("Set-Cookie").Single().Split(';')[0]);
        using var opened = await visitor.SendAsync(afterSignIn);
        // The app sees the original path, so signing in leads back to /private.
        Assert.StartsWith("app /private ", await opened.Content.ReadAsStringAsync());
        // The app never received the readiness path, so the proxy answers readiness checks itself.
        Assert.False(_kit.App.Hits.ContainsKey(TunnelProxyService.ReadinessPath));

        _kit.Proxy.Deactivate(3000);
        var stopped = await readiness.VerifyAsync(request);

        Assert.Equal(PublicLinkVerificationFailureReason.HttpFailed, stopped.FailureReason);
        // With no route left for the host the proxy answers 502, which readiness reports as
        // HttpFailed.
        Assert.Equal(502, stopped.HttpResult?.StatusCode);
    }

    [Theory]
    [InlineData(true, PublicLinkVerificationFailureReason.ComparisonDnsWorksButSystemDnsFails)]
    [InlineData(false, PublicLinkVerificationFailureReason.DnsFailed)]
    [InlineData(null, PublicLinkVerificationFailureReason.SystemDnsFailed)]
    public async Task A_host_the_system_resolver_cannot_find_is_told_apart_by_the_comparison_resolver(
        bool? comparisonFinds,
        PublicLinkVerificationFailureReason reason)
    {
        // The system resolver never finds the host. The comparison resolver finding it gives
        // ComparisonDnsWorksButSystemDnsFails, not finding it gives DnsFailed, and throwing (the
        // null case) gives SystemDnsFailed.
        var readiness = new PublicLinkReadinessService(
            new FakeDns(_ => false),
            new FakeDns(_ => comparisonFinds ?? throw new HttpRequestException("resolver unreachable")),
            new HttpClient(new RefusingHandler()));

        var result = await readiness.VerifyAsync(new PublicLinkReadinessRequest { PublicUrl = PublicUrl });

        Assert.Equal(reason, result.FailureReason);
        Assert.False(result.SystemDnsResult.Succeeded);
        Assert.Null(result.HttpResult);
    }

    [Fact]
    public async Task The_monitor_checks_again_until_the_link_verifies_and_stops_when_told()
    {
        // Every check increments calls, and a check verifies only when the new count equals
        // verifiesOnCall, so here on the third check.
        var verifiesOnCall = 3;
        var calls = 0;
        var readiness = new FakeReadiness(() => Interlocked.Increment(ref calls) == verifiesOnCall);
        using var monitor = new PublicLinkHealthMonitor(
            readiness,
            NullLogger<PublicLinkHealthMonitor>.Instance,
            TimeSpan.FromMilliseconds(5),
            TimeSpan.FromMilliseconds(10));
        var results = new ConcurrentQueue<bool>();
        var completed = new TaskCompletionSource<bool>();

        monitor.Start(new PublicLinkHealthMonitorRequest
        {
            PublicUrl = PublicUrl,
            VerificationResultReceived = (_, result) => results.Enqueue(result.IsVerified),
            VerificationCompleted = (_, verified) => completed.TrySetResult(verified)
        });

        Assert.True(await completed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Two failed results come before the verified one, and only then is completion reported
        // with true.
        Assert.Equal([false, false, true], results);

        // No count reaches this value, so every later check fails and the second run would keep
        // retrying.
        verifiesOnCall = int.MaxValue;
        var firstResult = new TaskCompletionSource();
        monitor.Start(new PublicLinkHealthMonitorRequest
        {
            PublicUrl = PublicUrl,
            VerificationResultReceived = (_, _) => firstResult.TrySetResult()
        });
        // Waiting for a first result makes sure the second run is under way before Stop.
        await firstResult.Task.WaitAsync(TimeSpan.FromSeconds(10));
        monitor.Stop();
        var callsAtStop = Volatile.Read(ref calls);
        await Task.Delay(200);
        // One extra call is allowed for a check already in flight when Stop ran; more would show
        // the loop still running.
        Assert.InRange(Volatile.Read(ref calls), callsAtStop, callsAtStop + 1);
    }

    /// <summary>
    /// Finds every host (at a documentation address) or none, as the function says.
    /// </summary>
    private sealed class FakeDns(Func<string, bool> finds) : IComparisonDnsResolver
    {
        public Task<DnsLookupResult> ResolveAsync(string hostName, CancellationToken cancellationToken = default) =>
            Task.FromResult(finds(hostName)
                ? DnsLookupResult.Resolved(hostName, "fake", [IPAddress.Parse("192.0.2.1")], TimeSpan.Zero)
                : DnsLookupResult.Failed(hostName, "fake", "NXDOMAIN", TimeSpan.Zero));
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No HTTP request is expected.");
    }

    private sealed class FakeReadiness(Func<bool> verifies) : IPublicLinkReadinessService
    {
        /// <summary>
        /// Both outcomes carry empty details, since the monitor test reads only IsVerified.
        /// </summary>
        public Task<PublicLinkVerificationResult> VerifyAsync(PublicLinkReadinessRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(verifies()
                ? PublicLinkVerificationResult.Verified(string.Empty, PublicLinkDnsResult.NotChecked, new PublicLinkHttpResult { Succeeded = true })
                : PublicLinkVerificationResult.Unverified(PublicLinkVerificationFailureReason.DnsFailed, string.Empty, string.Empty, PublicLinkDnsResult.NotChecked));
    }
}

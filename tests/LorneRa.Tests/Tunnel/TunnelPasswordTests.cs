/*
 * Checks tunnel password protection end to end. A loopback server sends every request through
 * ProxyPasswordAccessGate, which either lets it reach a stub "app" body or writes a one-line page
 * recording what it decided. Visitors are told apart by the CF-Connecting-IP header, and a manual
 * clock drives lockouts and session expiry. Each test sets the route in _route with UseRoute
 * before sending requests, and the test handles cookies and redirects itself.
 */
using System.Net;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Tunnel;

namespace LorneRa.Tests.Tunnel;

public sealed class TunnelPasswordTests : IDisposable
{
    /// <summary>
    /// Addresses from a documentation range, used as two separate visitors.
    /// </summary>
    private const string VisitorA = "203.0.113.5";
    private const string VisitorB = "203.0.113.6";
    private readonly TunnelPasswordProtectionService _protectionService = new(new TunnelPasswordAttemptPolicy(), new TunnelPasswordSessionPolicy());
    private readonly ManualTimeProvider _time = new();
    private readonly LocalHttpServer _server = new();
    /// <summary>
    /// Redirects stay off so the 303 and its Location can be checked, and cookies stay off so a
    /// request carries only the cookie the test adds.
    /// </summary>
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private TunnelProxyRouteState _route = null!;

    public TunnelPasswordTests()
    {
        var gate = new ProxyPasswordAccessGate(
            new PlainResponseWriter(),
            new ProxyPasswordAttemptLimiter(_time, new TunnelPasswordAttemptPolicy()),
            _protectionService,
            new ProxyClientIdentityProvider(),
            _time);
        // No route is mapped, so every path, including the password path, reaches the gate. "app"
        // is written only when the gate allows the request; otherwise the gate has already written
        // the response.
        _server.Fallback = async context =>
        {
            if (await gate.AuthorizeAsync(context, _route, CancellationToken.None))
            {
                await context.Response.OutputStream.WriteAsync("app"u8.ToArray());
            }
        };
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void Only_the_right_password_verifies_and_each_protection_has_its_own_salt()
    {
        // first carries explicit limits, while second takes the defaults of 3 attempts and 30
        // minutes checked below.
        var first = _protectionService.Create("correct horse", 5, TimeSpan.FromHours(1));
        var second = _protectionService.Create("correct horse");

        Assert.True(_protectionService.Verify("correct horse", first));
        Assert.False(_protectionService.Verify("correct hors", first));
        Assert.False(_protectionService.Verify("Correct horse", first));
        // The same password yields different hashes, so each protection gets its own salt.
        Assert.NotEqual(first.PasswordHash, second.PasswordHash);
        // Changing the attempt limit keeps the stored hash valid.
        Assert.True(_protectionService.Verify("correct horse", second.WithMaxFailedAttempts(10)));
        // Disabled protection accepts no password at all.
        Assert.False(_protectionService.Verify("correct horse", TunnelPasswordProtection.Disabled));
        Assert.Equal((5, TimeSpan.FromHours(1)), (first.MaxFailedAttempts, first.AccessSessionDuration));
        Assert.Equal((3, TimeSpan.FromMinutes(30)), (second.MaxFailedAttempts, second.AccessSessionDuration));
    }

    /// <summary>
    /// 2 and 11 attempts are refused, and so is a 7-minute session, while 5, 30 and 60 minutes are
    /// accepted elsewhere in this class.
    /// </summary>
    [Theory]
    [InlineData(2, 30)]
    [InlineData(11, 30)]
    [InlineData(3, 7)]
    public void Attempts_and_session_lengths_outside_the_limits_are_refused(int attempts, int sessionMinutes)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => _protectionService.Create("correct horse", attempts, TimeSpan.FromMinutes(sessionMinutes)));
    }

    [Fact]
    public async Task Wrong_passwords_lock_out_only_that_visitor_and_the_right_one_opens_the_asked_page()
    {
        UseRoute(_protectionService.Create("correct horse", 3, TimeSpan.FromMinutes(30)));

        // A plain GET shows the form, keeping the full path and query as the return URL.
        Assert.Equal("password invalid=False return=/docs?page=2", await ReadAsync(await GetAsync("/docs?page=2", VisitorA)));
        Assert.Equal("password invalid=True return=/docs", await ReadAsync(await PostAsync("wrong", "/docs", VisitorA)));
        await PostAsync("wrong", "/docs", VisitorA);
        // The third wrong attempt reaches the limit of 3 and locks the visitor for 300 seconds,
        // which is five minutes.
        Assert.Equal("locked 300", await ReadAsync(await PostAsync("wrong", "/docs", VisitorA)));
        // While locked out even the right password is not checked for this visitor.
        Assert.Equal("locked 300", await ReadAsync(await PostAsync("correct horse", "/docs", VisitorA)));

        // VisitorB is unaffected by VisitorA's lockout. A return URL that points at another host
        // is replaced by "/".
        var accepted = await PostAsync("correct horse", "https://elsewhere.example/", VisitorB);
        Assert.Equal(HttpStatusCode.SeeOther, accepted.StatusCode);
        Assert.Equal("/", accepted.Headers.Location!.OriginalString);
        var cookie = accepted.Headers.GetValues("Set-Cookie").Single();
        // Max-Age is the 30-minute session in seconds: 30 × 60 = 1800.
        Assert.Contains("Max-Age=1800", cookie);
        Assert.Contains("HttpOnly", cookie);
        // Only the name=value part before the first ';' is sent back, as a browser would send it.
        Assert.Equal("app", await ReadAsync(await GetAsync("/docs", VisitorB, cookie.Split(';')[0])));

        // The lockout ends after five minutes, and the count starts again.
        _time.Advance(TimeSpan.FromMinutes(5));
        // VisitorA gets the form again rather than the lockout page, so the failed-attempt count
        // has been reset.
        Assert.Equal("password invalid=True return=/", await ReadAsync(await PostAsync("wrong", "/", VisitorA)));
    }

    [Fact]
    public async Task A_session_ends_after_its_duration_or_when_the_password_changes()
    {
        UseRoute(_protectionService.Create("correct horse", 3, TimeSpan.FromMinutes(5)));
        var cookie = (await PostAsync("correct horse", "/", VisitorA)).Headers.GetValues("Set-Cookie").Single().Split(';')[0];

        _time.Advance(TimeSpan.FromMinutes(4));
        // Four minutes into a five-minute session the cookie still opens the app.
        Assert.Equal("app", await ReadAsync(await GetAsync("/", VisitorA, cookie)));
        // Changing the cookie's last character (A to B, anything else to A) makes it fail, so the
        // value itself is checked, not just its presence.
        Assert.StartsWith("password", await ReadAsync(await GetAsync("/", VisitorA, cookie[..^1] + (cookie[^1] == 'A' ? 'B' : 'A'))));
        // At exactly five minutes the session counts as over.
        _time.Advance(TimeSpan.FromMinutes(1));
        Assert.StartsWith("password", await ReadAsync(await GetAsync("/", VisitorA, cookie)));

        cookie = (await PostAsync("correct horse", "/", VisitorA)).Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        // The same session object is kept while only the protection changes, so the refusal comes
        // from the new password, not from a fresh session.
        UseRoute(_protectionService.Create("battery staple", 3, TimeSpan.FromMinutes(5)), _route.Session);
        Assert.StartsWith("password", await ReadAsync(await GetAsync("/", VisitorA, cookie)));
    }

    /// <summary>
    /// A fresh session is created unless one is passed in to keep its state across a protection
    /// change.
    /// </summary>
    private void UseRoute(TunnelPasswordProtection protection, TunnelProxySession? session = null) =>
        _route = new TunnelProxyRouteState(
            new TunnelProxyRoute { Port = 3000, PublicUrl = "https://demo.trycloudflare.com", OriginUrl = "http://127.0.0.1:3000", PasswordProtection = protection },
            IsActive: true,
            session ?? new TunnelProxySession());

    private Task<HttpResponseMessage> GetAsync(string path, string visitor, string? cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _server.BaseUrl + path);
        // The gate identifies the visitor from this header, so each call names one of the two
        // addresses.
        request.Headers.Add("CF-Connecting-IP", visitor);
        if (cookie is not null)
        {
            request.Headers.Add("Cookie", cookie);
        }

        return _client.SendAsync(request);
    }

    private Task<HttpResponseMessage> PostAsync(string password, string returnUrl, string visitor)
    {
        // Posts the form to the gate's password path, using the gate's own field names.
        var request = new HttpRequestMessage(HttpMethod.Post, _server.BaseUrl + ProxyPasswordAccessGate.PasswordPath)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [ProxyPasswordAccessGate.PasswordFieldName] = password,
                [ProxyPasswordAccessGate.ReturnUrlFieldName] = returnUrl
            })
        };
        request.Headers.Add("CF-Connecting-IP", visitor);
        return _client.SendAsync(request);
    }

    private static Task<string> ReadAsync(HttpResponseMessage response) => response.Content.ReadAsStringAsync();

    /// <summary>
    /// Writes a status code and a one-line body that the tests compare as text. The readiness and
    /// origin-unavailable pages throw because these tests never reach them.
    /// </summary>
    private sealed class PlainResponseWriter : IProxyLocalResponseWriter
    {
        public Task WriteReadinessAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task WriteOriginUnavailableAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task WritePasswordRequiredAsync(HttpListenerRequest request, HttpListenerResponse response, bool invalidPassword, string returnUrl, CancellationToken cancellationToken) =>
            WriteAsync(response, 401, $"password invalid={invalidPassword} return={returnUrl}");

        /// <summary>
        /// Retry delay in whole seconds, for example "locked 300" for five minutes.
        /// </summary>
        public Task WritePasswordAttemptsLockedAsync(HttpListenerRequest request, HttpListenerResponse response, TimeSpan retryAfter, CancellationToken cancellationToken) =>
            WriteAsync(response, 423, $"locked {retryAfter.TotalSeconds:0}");

        private static Task WriteAsync(HttpListenerResponse response, int status, string body)
        {
            response.StatusCode = status;
            return response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body)).AsTask();
        }
    }

    /// <summary>
    /// The clock starts at a fixed instant and moves only through Advance.
    /// </summary>
    private sealed class ManualTimeProvider : TimeProvider
    {
        private DateTimeOffset _now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => _now;

        public void Advance(TimeSpan by) => _now += by;
    }
}

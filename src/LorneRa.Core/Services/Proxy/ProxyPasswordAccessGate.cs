/*
 * Checks a password-protected route before proxying. A valid cookie lets the request through;
 * otherwise the gate answers by itself and returns false. The order is: session check, lockout
 * check, then either the password page or, for a POST to PasswordPath, reading the form and
 * verifying the password. A right password clears the visitor's failed count and redirects with a
 * new cookie. A wrong one is recorded with the attempt limiter and answered with a lockout page or
 * with the password page showing an error. Checking a cookie needs only the route's secret, its
 * password hash and the clock.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// Lets a request through a password-protected route only with a valid session cookie. Without
/// one it answers with the password page; the page's form posts PasswordFieldName and
/// ReturnUrlFieldName to PasswordPath. A correct password sets the cookie for the route's session
/// duration and redirects to the page first asked for; wrong ones count toward the visitor's
/// lockout. When AuthorizeAsync returns false the response is written and the caller only closes it.
/// </summary>
public sealed class ProxyPasswordAccessGate : IProxyAccessGate
{
    public const string PasswordPath = "/__lornera/password";
    public const string PasswordFieldName = "password";
    public const string ReturnUrlFieldName = "returnUrl";
    private const string CookieNamePrefix = "lornera_access_";
    private const int MaxFormBytes = 8192;

    private readonly IProxyLocalResponseWriter _responseWriter;
    private readonly IProxyPasswordAttemptLimiter _attemptLimiter;
    private readonly ITunnelPasswordProtectionService _passwordProtectionService;
    private readonly IProxyClientIdentityProvider _identityProvider;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ProxyPasswordAccessGate> _logger;

    public ProxyPasswordAccessGate(
        IProxyLocalResponseWriter responseWriter,
        IProxyPasswordAttemptLimiter attemptLimiter,
        ITunnelPasswordProtectionService passwordProtectionService,
        IProxyClientIdentityProvider identityProvider,
        TimeProvider timeProvider,
        ILogger<ProxyPasswordAccessGate>? logger = null)
    {
        _responseWriter = responseWriter;
        _attemptLimiter = attemptLimiter;
        _passwordProtectionService = passwordProtectionService;
        _identityProvider = identityProvider;
        _timeProvider = timeProvider;
        _logger = logger ?? NullLogger<ProxyPasswordAccessGate>.Instance;
    }

    public async Task<bool> AuthorizeAsync(
        HttpListenerContext context,
        TunnelProxyRouteState route,
        CancellationToken cancellationToken)
    {
        var protection = route.PasswordProtection;
        // The session is checked before the lockout, so a visitor who already has a valid cookie
        // keeps access while locked out.
        if (!protection.IsEnabled || HasValidSession(context.Request, route))
        {
            return true;
        }

        var request = context.Request;
        var response = context.Response;
        var identity = _identityProvider.Create(request, route.Session);
        var lockout = _attemptLimiter.GetLockout(route, identity);
        // A locked-out visitor gets the lockout page even when posting a password, and that
        // password is neither checked nor counted.
        if (lockout.IsLockedOut)
        {
            await _responseWriter.WritePasswordAttemptsLockedAsync(request, response, lockout.RetryAfter, cancellationToken).ConfigureAwait(false);
            return false;
        }

        if (!IsPasswordSubmission(request))
        {
            // The URL first asked for becomes the hidden return value, so after entering the
            // password the visitor comes back to it.
            await _responseWriter.WritePasswordRequiredAsync(request, response, false, SanitizeReturnUrl(request.RawUrl), cancellationToken).ConfigureAwait(false);
            return false;
        }

        var form = await ReadFormAsync(request, cancellationToken).ConfigureAwait(false);
        // The return URL comes from the form, not the request line, which here is PasswordPath; a
        // missing field becomes "/".
        var returnUrl = SanitizeReturnUrl(form[ReturnUrlFieldName]);
        if (_passwordProtectionService.Verify(form[PasswordFieldName] ?? string.Empty, protection))
        {
            _attemptLimiter.Reset(route, identity);
            WriteSessionRedirect(response, route, returnUrl);
            // False here too: the redirect is already written, so the caller must not proxy this
            // POST.
            return false;
        }

        lockout = _attemptLimiter.RecordFailedAttempt(route, identity);
        if (lockout.IsLockedOut)
        {
            _logger.LogInformation("Password attempts locked port={Port} retryAfter={RetryAfter}", route.Port, lockout.RetryAfter);
            await _responseWriter.WritePasswordAttemptsLockedAsync(request, response, lockout.RetryAfter, cancellationToken).ConfigureAwait(false);
            return false;
        }

        await _responseWriter.WritePasswordRequiredAsync(request, response, true, returnUrl, cancellationToken).ConfigureAwait(false);
        return false;
    }

    private static bool IsPasswordSubmission(HttpListenerRequest request) =>
        string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)
        && string.Equals(request.Url?.AbsolutePath, PasswordPath, StringComparison.Ordinal);

    /// <summary>
    /// A body longer than MaxFormBytes is not read and counts as an empty form.
    /// </summary>
    private static async Task<System.Collections.Specialized.NameValueCollection> ReadFormAsync(
        HttpListenerRequest request,
        CancellationToken cancellationToken)
    {
        // One byte over the limit is allocated so that a body of exactly MaxFormBytes can be told
        // apart from a longer one. Reading stops once 8193 bytes are in, and that length empties
        // the form.
        var buffer = new byte[MaxFormBytes + 1];
        var length = 0;
        int read;
        while (length < buffer.Length
               && (read = await request.InputStream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            length += read;
        }

        var body = length > MaxFormBytes
            ? string.Empty
            : (request.ContentEncoding ?? Encoding.UTF8).GetString(buffer, 0, length);
        return HttpUtility.ParseQueryString(body);
    }

    /// <summary>
    /// Only a path on this site is a place to return to; anything else, and the password page
    /// itself, becomes "/".
    /// </summary>
    private static string SanitizeReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl)
            || returnUrl[0] != '/'
            || returnUrl.StartsWith("//", StringComparison.Ordinal)
            || returnUrl.StartsWith("/\\", StringComparison.Ordinal)
            || returnUrl.Any(char.IsControl)
            || returnUrl.StartsWith(PasswordPath, StringComparison.Ordinal))
        {
            return "/";
        }

        return returnUrl;
    }

    private void WriteSessionRedirect(HttpListenerResponse response, TunnelProxyRouteState route, string returnUrl)
    {
        var duration = route.PasswordProtection.AccessSessionDuration;
        // The expiry is whole Unix seconds, the same unit HasValidSession parses back. A 12-hour
        // duration gives Max-Age 43200 and an expiry 43200 seconds from now.
        var expiresAt = _timeProvider.GetUtcNow().Add(duration).ToUnixTimeSeconds();
        var value = expiresAt.ToString(CultureInfo.InvariantCulture) + "." + Sign(route, expiresAt);
        // Secure is added only for an https public URL, so the cookie still works when the route
        // is reached over plain http.
        var secure = route.Route.PublicUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "; Secure" : string.Empty;
        // A 303 makes the browser follow with a GET to the return URL instead of repeating the
        // POST.
        response.StatusCode = (int)HttpStatusCode.SeeOther;
        response.AddHeader("Location", returnUrl);
        response.AddHeader("Cache-Control", "no-store");
        response.AppendHeader(
            "Set-Cookie",
            $"{CookieName(route)}={value}; Path=/; Max-Age={(long)duration.TotalSeconds}; HttpOnly; SameSite=Lax{secure}");
        response.ContentLength64 = 0;
    }

    /// <summary>
    /// The cookie holds its expiry and an HMAC, keyed with the route's session secret, over the
    /// port, the expiry and the password hash, so a new password ends all sessions.
    /// </summary>
    private bool HasValidSession(HttpListenerRequest request, TunnelProxyRouteState route)
    {
        var value = request.Cookies[CookieName(route)]?.Value;
        var separator = value?.IndexOf('.') ?? -1;
        if (value is null
            || separator <= 0
            || !long.TryParse(value.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var expiresAt))
        {
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        // An expiry already past fails, and so does one further ahead than now plus the current
        // duration, so shortening the route's duration also shortens cookies already issued.
        if (expiresAt <= now.ToUnixTimeSeconds()
            || expiresAt > now.Add(route.PasswordProtection.AccessSessionDuration).ToUnixTimeSeconds())
        {
            return false;
        }

        // FixedTimeEquals compares without stopping at the first differing byte, and gives false
        // for a signature of a different length.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(value[(separator + 1)..]),
            Encoding.ASCII.GetBytes(Sign(route, expiresAt)));
    }

    private static string Sign(TunnelProxyRouteState route, long expiresAt)
    {
        var message = Encoding.UTF8.GetBytes(
            $"{route.Port}\n{expiresAt.ToString(CultureInfo.InvariantCulture)}\n{route.PasswordProtection.PasswordHash}");
        // Base64url without padding, so the signature holds no '=', '+' or '/' and cannot be
        // confused with the '.' separator in the cookie value.
        return Convert.ToBase64String(HMACSHA256.HashData(route.Session.Secret, message))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Named per app port, because browsers share cookies between ports of one host.
    /// </summary>
    private static string CookieName(TunnelProxyRouteState route) =>
        CookieNamePrefix + route.Port.ToString(CultureInfo.InvariantCulture);
}

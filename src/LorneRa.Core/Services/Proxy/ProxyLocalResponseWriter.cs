/*
 * Writes the proxy's own answers straight to an HttpListenerResponse: a plain-text readiness body,
 * and HTML pages for an unavailable app, a password prompt and a lockout. Each HTML page is built
 * from one template and gets a Content-Security-Policy header. It then goes through WriteAsync,
 * which sets the status, content type and the no-store and noindex headers before writing the
 * UTF-8 body. A HEAD request gets only the status and headers.
 */
using System.Globalization;
using System.Net;
using System.Text;
using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// The pages the proxy answers by itself. Each HTML page starts with the DefaultPageMarker comment,
/// by which app discovery recognises the proxy's own port and leaves it out of the app list.
/// </summary>
public sealed class ProxyLocalResponseWriter : IProxyLocalResponseWriter
{
    /// <summary>
    /// WritePageAsync writes this into every page as an HTML comment right after the doctype.
    /// </summary>
    internal const string DefaultPageMarker = "lornera-proxy-default";

    /// <summary>
    /// The body of the readiness answer; PublicLinkReadinessService checks for it, so an answer
    /// from anything other than this proxy does not count.
    /// </summary>
    internal const string ReadinessMarker = "lornera-proxy-ready";

    public Task WriteReadinessAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        CancellationToken cancellationToken)
    {
        // The body is the bare readiness marker with no HTML around it, so it does not carry
        // DefaultPageMarker.
        return WriteAsync(
            request,
            response,
            HttpStatusCode.OK,
            "text/plain; charset=utf-8",
            ReadinessMarker,
            cancellationToken);
    }

    public Task WriteOriginUnavailableAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        CancellationToken cancellationToken)
    {
        // Sent with status 502 and no extra content below the message.
        return WritePageAsync(
            request,
            response,
            HttpStatusCode.BadGateway,
            "This link is not available",
            "The app behind this link is not running or not shared right now. Try again later.",
            string.Empty,
            cancellationToken);
    }

    public Task WritePasswordRequiredAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        bool invalidPassword,
        string returnUrl,
        CancellationToken cancellationToken)
    {
        var error = invalidPassword
            ? "<p class=\"error\" role=\"alert\">That password is not correct.</p>"
            : string.Empty;
        // Only returnUrl is HTML-encoded, because it comes from the request; the error text and
        // field names are constants of this code.
        var form =
            $"""
            {error}
            <form method="post" action="{ProxyPasswordAccessGate.PasswordPath}">
              <input type="hidden" name="{ProxyPasswordAccessGate.ReturnUrlFieldName}" value="{WebUtility.HtmlEncode(returnUrl)}">
              <input type="password" name="{ProxyPasswordAccessGate.PasswordFieldName}" aria-label="Password" placeholder="Password" autocomplete="current-password" required autofocus>
              <button type="submit">Continue</button>
            </form>
            """;
        // Status 401 is sent both for the first prompt and for a retry after a wrong password;
        // only the error paragraph differs.
        return WritePageAsync(
            request,
            response,
            HttpStatusCode.Unauthorized,
            "Password required",
            "This link is protected. Enter the password you were given.",
            form,
            cancellationToken);
    }

    public Task WritePasswordAttemptsLockedAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        TimeSpan retryAfter,
        CancellationToken cancellationToken)
    {
        // Rounds up to whole seconds, with a floor of one, then up to whole minutes. For example,
        // 90.2 s gives Retry-After 91 and "2 minutes", and 0.3 s gives 1 and "1 minute".
        var seconds = Math.Max(1, (long)Math.Ceiling(retryAfter.TotalSeconds));
        var minutes = (seconds + 59) / 60;
        // The header is added before WritePageAsync writes the body, because headers go out with
        // the first body bytes.
        response.AddHeader("Retry-After", seconds.ToString(CultureInfo.InvariantCulture));
        return WritePageAsync(
            request,
            response,
            HttpStatusCode.TooManyRequests,
            "Too many attempts",
            $"Too many wrong passwords. Try again in {minutes} minute{(minutes == 1 ? string.Empty : "s")}.",
            string.Empty,
            cancellationToken);
    }

    private static Task WritePageAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        HttpStatusCode statusCode,
        string title,
        string message,
        string content,
        CancellationToken cancellationToken)
    {
        // A $$ raw string, so single braces in the CSS stay literal and only doubled braces are
        // interpolated; title, message and content are inserted as given, without encoding.
        var page =
            $$"""
            <!DOCTYPE html>
            <!-- {{DefaultPageMarker}} -->
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="robots" content="noindex">
            <title>{{title}}</title>
            <style>
              body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center; font-family: system-ui, sans-serif; background: #f5f5f7; color: #1d1d1f; }
              main { max-width: 24rem; padding: 2rem; background: #fff; border-radius: 12px; box-shadow: 0 4px 24px rgba(0,0,0,.08); }
              h1 { font-size: 1.25rem; margin: 0 0 .75rem; }
              p { line-height: 1.5; margin: 0 0 1rem; }
              .error { color: #c0392b; }
              input, button { width: 100%; box-sizing: border-box; font: inherit; padding: .6rem .75rem; border-radius: 8px; }
              input { border: 1px solid #ccc; margin-bottom: .75rem; }
              button { border: 0; background: #1d1d1f; color: #fff; cursor: pointer; }
            </style>
            </head>
            <body>
            <main>
            <h1>{{title}}</h1>
            <p>{{message}}</p>
            {{content}}
            </main>
            </body>
            </html>
            """;
        // The pages load nothing and may only post to this site; no other site may frame them.
        response.AddHeader(
            "Content-Security-Policy",
            "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; frame-ancestors 'none'");
        // The CSP header is added before WriteAsync sets the rest, so HEAD answers carry it too.
        return WriteAsync(request, response, statusCode, "text/html; charset=utf-8", page, cancellationToken);
    }

    private static async Task WriteAsync(
        HttpListenerRequest request,
        HttpListenerResponse response,
        HttpStatusCode statusCode,
        string contentType,
        string body,
        CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = (int)statusCode;
        response.ContentType = contentType;
        response.AddHeader("Cache-Control", "no-store");
        response.AddHeader("X-Robots-Tag", "noindex");
        // HEAD gets the same status and headers as GET, but no body and no Content-Length.
        if (string.Equals(request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The content length is the encoded byte count, not the string's character count; a
        // non-ASCII character takes more than one UTF-8 byte.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Defines the exceptions for failed Cloudflare API calls. All of them derive from
 * InvalidOperationException, so a catch for that type also catches these. The base type can carry
 * an optional HTTP status code, and the two sealed subtypes narrow the failure to authentication
 * or to reachability.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare
{
    public class CloudflareApiException : InvalidOperationException
    {
        public CloudflareApiException(string message, int? statusCode = null, Exception? innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public int? StatusCode { get; }
    }

    public sealed class CloudflareAuthException : CloudflareApiException
    {
        /// <summary>
        /// Only the message is passed on, so StatusCode is always null for an authentication
        /// failure, even when an HTTP response caused it.
        /// </summary>
        public CloudflareAuthException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Cloudflare could not be reached, or did not answer in time; no status code exists.
    /// </summary>
    public sealed class CloudflareNetworkException : CloudflareApiException
    {
        public CloudflareNetworkException(string message, Exception? innerException = null)
            : base(message, null, innerException)
        {
        }
    }
}

/*
 * HTTP helpers: an exception carrying a status code, and a builder extension that appends
 * URL-encoded query parameters.
 */
using System;
using System.Net;

namespace Oblatix.ManicTime.Shared.Http
{
    public class HttpStatusCodeException : Exception
    {
        /// <summary>
        /// The message shows both forms: 404 gives "The server answered 404 (NotFound)."
        /// </summary>
        public HttpStatusCodeException(HttpStatusCode statusCode)
            : base(string.Format("The server answered {0} ({1}).", (int)statusCode, statusCode))
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public static class QueryStringHelper
    {
        public static string UrlEncode(string value) => Uri.EscapeDataString(value);
    }

    public static class UriBuilderExtensions
    {
        /// <summary>
        /// Adds name=value to the query; a null value adds nothing.
        /// </summary>
        public static UriBuilder WithQueryParameter(this UriBuilder builder, string name, string value)
        {
            if (value == null)
                return builder;
            // Query is read back with its leading '?', stripped so only one '?' results. Example:
            // "?a=1" plus b = "x y" gives "a=1&b=x%20y".
            var query = builder.Query.TrimStart('?');
            builder.Query = (query.Length > 0 ? query + "&" : "") + QueryStringHelper.UrlEncode(name) + "=" + QueryStringHelper.UrlEncode(value);
            return builder;
        }
    }
}

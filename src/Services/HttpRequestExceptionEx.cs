/*
 * Extends HttpRequestException with the HTTP status code. The shorter constructors chain to the
 * three-argument one, passing null for the missing message and inner exception.
 */
using System.Net;

namespace RalriVel.Services;

public class HttpRequestExceptionEx : HttpRequestException
{
    public HttpStatusCode HttpCode { get; }

    public HttpRequestExceptionEx(HttpStatusCode code) : this(code, null, null)
    { }

    public HttpRequestExceptionEx(HttpStatusCode code, string? message) : this(code, message, null)
    { }

    public HttpRequestExceptionEx(HttpStatusCode code, string? message, Exception? inner) : base(message, inner)
    {
        HttpCode = code;
    }
}

using System.Net;

namespace MiriDex.Client;

/// <summary>
/// The service refused the API key (HTTP 401 or 403); StatusCode tells which.
/// </summary>
public sealed class MiriDexUnauthorizedException : Exception
{
    public MiriDexUnauthorizedException(HttpStatusCode statusCode)
        : base($"MiriDex rejected the credentials with HTTP {(int)statusCode}.")
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

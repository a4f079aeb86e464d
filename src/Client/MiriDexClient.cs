using System.Net;
using System.Net.Http.Json;
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client;

/// <summary>
/// HTTP client of the MiriDex entitlements service. The base address and the API key header are
/// set on the HttpClient at registration.
/// </summary>
internal sealed class MiriDexClient : IMiriDexClient
{
    public const string API_KEY_HEADER = "X-Api-Key";

    private readonly HttpClient _httpClient;

    public MiriDexClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// 404 and 401/403 become their own exceptions so the provider can tell "no customer" and
    /// "bad credentials" from an outage; any other failure throws as HttpClient does.
    /// </summary>
    public async Task<EntitlementsResponse> GetEntitlementsAsync(
        EntitlementsRequest request,
        CancellationToken cancellationToken = default)
    {
        var path = string.Join(
            '/',
            "entitlements",
            Uri.EscapeDataString(request.Product),
            request.Reference.Kind.ToString().ToLowerInvariant(),
            request.Reference.Value.ToString("D"));

        using var response = await _httpClient
            .GetAsync(path, cancellationToken)
            .ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new MiriDexNotFoundException(
                $"MiriDex holds no customer {request.Reference.Value:D} for product {request.Product}.");
        }

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new MiriDexUnauthorizedException(response.StatusCode);
        }

        _ = response.EnsureSuccessStatusCode();

        return await response.Content
            .ReadFromJsonAsync<EntitlementsResponse>(cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("MiriDex returned an empty entitlements response.");
    }
}

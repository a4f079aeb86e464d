// Stand-in for the MiriDex entitlements service, which can't be had here. It answers the
// library's GET entitlements/{product}/{kind}/{id} on the framework's own web server. It starts
// holding no customer (an unpaid answer, 404); only a test's own call to SetCustomer adds one.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Stubs;

/// <summary>
/// Runs on the URLs and API key given in its arguments (--urls, --MiriDex:ApiKey).
/// </summary>
public sealed class MiriDexServiceStandIn : IAsyncDisposable
{
    private const string API_KEY_HEADER = "X-Api-Key";

    private readonly ConcurrentDictionary<string, EntitlementsResponse> _customers = new();
    private readonly WebApplication _app;

    public MiriDexServiceStandIn(string[] args)
    {
        _app = WebApplication.CreateBuilder(args).Build();
        var apiKey = _app.Configuration["MiriDex:ApiKey"];

        _ = _app.MapGet(
            "/entitlements/{product}/{kind}/{id:guid}",
            (string product, string kind, Guid id, HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(apiKey) || request.Headers[API_KEY_HEADER] != apiKey)
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }

                return Enum.TryParse<CustomerReferenceKind>(kind, ignoreCase: true, out var referenceKind)
                    && _customers.TryGetValue(Key(product, new CustomerReference(referenceKind, id)), out var response)
                    ? Results.Ok(response)
                    : Results.NotFound();
            });
    }

    /// <summary>
    /// The address it listens on once started; a port of 0 in --urls is replaced by the bound one.
    /// </summary>
    public Uri BaseAddress => new(_app.Urls.First());

    public Task StartAsync() => _app.StartAsync();

    public Task StopAsync() => _app.StopAsync();

    public Task RunAsync() => _app.RunAsync();

    public void SetCustomer(string product, CustomerReference reference, EntitlementsResponse response)
    {
        _customers[Key(product, reference)] = response;
    }

    public void ForgetCustomer(string product, CustomerReference reference)
    {
        _ = _customers.TryRemove(Key(product, reference), out _);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private static string Key(string product, CustomerReference reference)
    {
        return $"{product}:{reference.Kind}:{reference.Value:D}";
    }
}

using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client;

/// <summary>
/// Remote access to the MiriDex entitlements service, kept behind an interface so the cached
/// provider does not depend on HTTP.
/// </summary>
public interface IMiriDexClient
{
    Task<EntitlementsResponse> GetEntitlementsAsync(
        EntitlementsRequest request,
        CancellationToken cancellationToken = default);
}

/*
 * Defines an asynchronous, cancellable lookup that returns an entitlements response for a request.
 */
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements;

public interface IEntitlementsProvider
{
    Task<EntitlementsResponse> GetAsync(
        EntitlementsRequest request,
        CancellationToken cancellationToken = default);
}

/*
 * Holds a retrieved entitlements response together with its retrieval time, for caching.
 */
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements.Caching;

internal sealed record EntitlementsCacheEntry(
    EntitlementsResponse Response,
    DateTimeOffset RetrievedAt);

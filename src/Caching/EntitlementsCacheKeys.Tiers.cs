/*
 * Builds cache key strings for two tiers, fresh and last-known-good, each joining a tier prefix,
 * product and customer reference with colons.
 */
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements.Caching;

internal static partial class EntitlementsCacheKeys
{
    private const string FRESH_PREFIX = "entitlements:fresh";
    private const string LAST_KNOWN_GOOD_PREFIX = "entitlements:lkg";

    public static string CreateFresh(string product, CustomerReference reference)
    {
        return Create(FRESH_PREFIX, product, reference);
    }

    public static string CreateLastKnownGood(string product, CustomerReference reference)
    {
        return Create(LAST_KNOWN_GOOD_PREFIX, product, reference);
    }

    private static string Create(string prefix, string product, CustomerReference reference)
    {
        // Both parts pass through Normalize, so one product and reference yield matching keys that
        // differ only in prefix.
        return $"{prefix}:{Normalize(product)}:{Normalize(reference)}";
    }
}

using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements.Caching;

internal static class EntitlementsCacheKeys
{
    /// <summary>
    /// Distinct prefixes keep a customer's fresh and last-known-good entries apart.
    /// </summary>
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
        // Lowercasing with the invariant culture keeps keys identical whatever the thread's
        // current culture.
        string kind = reference.Kind.ToString().ToLowerInvariant();
        return $"{prefix}:{product}:{kind}:{reference.Value:D}";
    }
}

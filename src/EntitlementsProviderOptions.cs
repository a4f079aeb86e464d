/*
 * Holds the bound cache lifetimes in seconds and the status used for degraded responses,
 * defaulting to five minutes fresh and one day fallback.
 */
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements;

public sealed class EntitlementsProviderOptions
{
    public const string SECTION_NAME = "MiriDex:Entitlements";
    public const int DEFAULT_FRESH_TTL_SECONDS = 300;
    public const int DEFAULT_LAST_KNOWN_GOOD_TTL_SECONDS = 86_400;
    /// <summary>
    /// A constant, so configuration cannot change how long not-found results are cached.
    /// </summary>
    public const int NOT_FOUND_TTL_SECONDS = 60;

    public int FreshTtlSeconds { get; set; } = DEFAULT_FRESH_TTL_SECONDS;

    public int LastKnownGoodTtlSeconds { get; set; } = DEFAULT_LAST_KNOWN_GOOD_TTL_SECONDS;

    public EntitlementStatus DegradedStatus { get; set; }
}

using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements;

/// <summary>
/// Outcome of an entitlements lookup. <see cref="Source"/> tells the caller where the answer
/// came from and how much to trust it; <see cref="Age"/> says how old cached data is (null when
/// fresh from the network).
/// </summary>
/// <param name="Response">The entitlements answer.</param>
/// <param name="Source">Where the answer came from — see <see cref="EntitlementsSource"/>.</param>
/// <param name="Age">Age relative to now. <c>null</c> when the answer reflects the network this
/// instant; otherwise the length of time since the answer was produced.</param>
public sealed record EntitlementsResult(
    EntitlementsResponse Response,
    EntitlementsSource Source,
    TimeSpan? Age);

/// <summary>
/// Where <see cref="EntitlementsResult"/> came from. Ordering is roughly informational (Remote →
/// FreshCache → LastKnownGood → NotFound → Degraded).
/// </summary>
public enum EntitlementsSource
{
    /// <summary>Fetched from the network this instant.</summary>
    Remote,
    /// <summary>
    /// Served from cache while still inside its freshness window.
    /// </summary>
    FreshCache,
    /// <summary>
    /// The network could not be reached and a last-known-good answer was supplied instead.
    /// The UI should treat this as “last confirmed entitlements while offline” — rules from that read are still
    /// enforced.
    /// </summary>
    LastKnownGood,
    /// <summary>
    /// The backend reported that the requested target was not found.
    /// </summary>
    NotFound,
    /// <summary>
    /// The network call failed and <i>nothing</i> was available (no cache entry, no last-known-good),
    /// so a fallback answer was used.
    /// </summary>
    Degraded,
}

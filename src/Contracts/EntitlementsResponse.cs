namespace MiriDex.Contracts.Entitlements;

/// <summary>
/// The service's answer: the customer's status and the features it grants, by feature name.
/// </summary>
public sealed record EntitlementsResponse(
    string CustomerId,
    EntitlementStatus Status,
    IReadOnlyDictionary<string, int> Features,
    DateTimeOffset? ExpiresAt);

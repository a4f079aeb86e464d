namespace MiriDex.Contracts.Entitlements;

/// <summary>
/// A record, so a caller's request can be copied with a normalized product.
/// </summary>
public sealed record EntitlementsRequest(
    CustomerReference Reference,
    string Product);

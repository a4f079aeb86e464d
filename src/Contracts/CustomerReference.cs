namespace MiriDex.Contracts.Entitlements;

/// <summary>
/// The kind travels with the GUID, since the same GUID may name an account and a tenant.
/// </summary>
public readonly record struct CustomerReference(
    CustomerReferenceKind Kind,
    Guid Value);

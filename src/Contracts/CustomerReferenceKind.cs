namespace MiriDex.Contracts.Entitlements;

/// <summary>
/// Which MiriDex record a customer reference points at.
/// </summary>
public enum CustomerReferenceKind
{
    Account,
    Tenant,
}

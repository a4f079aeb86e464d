namespace MiriDex.Contracts.Entitlements;

/// <summary>
/// Unknown is zero so an unset degraded status means "unable to determine", not "no customer".
/// </summary>
public enum EntitlementStatus
{
    /// <summary>Entitlements could not be determined.</summary>
    Unknown = 0,
    /// <summary>No such customer, or nothing paid.</summary>
    None,
    /// <summary>The customer holds the listed features.</summary>
    Active,
}

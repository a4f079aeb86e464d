/*
 * Wraps the normalized product name registered for the provider.
 */
namespace MiriDex.Client.Entitlements;

internal sealed record EntitlementsProviderProduct(string Value);

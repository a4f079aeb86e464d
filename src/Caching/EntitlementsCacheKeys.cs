/*
 * Normalizes cache-key parts: strings are trimmed and lowercased, with null rejected, and a
 * customer reference is formatted as Kind:Value using the hyphenated Guid form.
 */
using MiriDex.Contracts.Entitlements;

namespace MiriDex.Client.Entitlements.Caching;

internal static partial class EntitlementsCacheKeys
{
    private static string Normalize(string value)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        return value.Trim().ToLowerInvariant();
    }

    private static string Normalize(CustomerReference reference)
    {
        return $"{reference.Kind}:{reference.Value:D}";
    }
}

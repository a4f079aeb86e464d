/*
 * Registers the entitlements provider for one fixed product, together with the client, memory
 * cache, logging, validated options, telemetry and time source. The product is trimmed and
 * lowercased once here, matching the normalization the provider applies to per-request products,
 * so both produce the same cache keys.
 */
using MiriDex.Client.DependencyInjection;
using MiriDex.Client.Entitlements;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MiriDex.Client.Entitlements.Extensions.DependencyInjection;

public static class EntitlementsServiceCollectionExtensions
{
    public static IServiceCollection AddMiriDexEntitlements(
        this IServiceCollection services,
        IConfiguration configuration,
        string product)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        if (string.IsNullOrWhiteSpace(product))
        {
            throw new ArgumentException(
                "Product is required.",
                nameof(product));
        }

        _ = services.AddMiriDexClient(configuration);
        _ = services.AddMemoryCache();
        _ = services.AddLogging();
        AddProviderOptions(services, configuration);
        AddProvider(services, product.Trim().ToLowerInvariant());

        return services;
    }

    private static void AddProviderOptions(
        IServiceCollection services,
        IConfiguration configuration)
    {
        // Zero or negative TTLs, or an undefined degraded status, fail at host startup through
        // ValidateOnStart rather than on first use.
        _ = services
            .AddOptions<EntitlementsProviderOptions>()
            .Bind(configuration.GetSection(
                EntitlementsProviderOptions.SECTION_NAME))
            .Validate(
                options => options.FreshTtlSeconds > 0,
                $"Configuration parameter `{EntitlementsProviderOptions.SECTION_NAME}:FreshTtlSeconds` must be greater than zero.")
            .Validate(
                options => options.LastKnownGoodTtlSeconds > 0,
                $"Configuration parameter `{EntitlementsProviderOptions.SECTION_NAME}:LastKnownGoodTtlSeconds` must be greater than zero.")
            .Validate(
                options => Enum.IsDefined(options.DegradedStatus),
                $"Configuration parameter `{EntitlementsProviderOptions.SECTION_NAME}:DegradedStatus` has an unsupported value.")
            .ValidateOnStart();
    }

    private static void AddProvider(
        IServiceCollection services,
        string product)
    {
        // TryAdd keeps any TimeProvider or telemetry instance registered earlier, such as a test
        // clock.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<EntitlementsProviderTelemetry>();
        // Plain AddSingleton: calling this registration twice adds a second product record, and
        // resolving a single instance returns the last one registered.
        services.AddSingleton(new EntitlementsProviderProduct(product));
        // The provider is transient, but its cached state lives in the singleton IMemoryCache, so
        // separate instances share entries.
        services.TryAddTransient<IEntitlementsProvider, CachedFailOpenEntitlementsProvider>();
    }
}

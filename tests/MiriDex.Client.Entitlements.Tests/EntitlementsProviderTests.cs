/*
 * Tests the entitlements provider end to end. Each test registers the provider through
 * AddMiriDexEntitlements with in-memory configuration, points it at a MiriDexServiceStandIn on a
 * loopback port, and then checks the provider's answers, metrics and logs. A MeterListener
 * collects each measurement's instrument name and product tag, and a fake log collector holds the
 * log records. A ManualClock drives both the memory cache and the provider, so a test moves past
 * the fresh or not-found lifetime with Advance instead of waiting. Stopping the service partway
 * through a test makes the provider's next remote call fail.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Options;
using MiriDex.Client.Entitlements.Extensions.DependencyInjection;
using MiriDex.Contracts.Entitlements;
using MiriDex.Stubs;

namespace MiriDex.Client.Entitlements.Tests;

/// <summary>
/// Each test runs the provider as a caller registers it, against the service stand-in on a free
/// loopback port. One class, so the tests run one at a time and the shared meter name sees only
/// the current test's measurements.
/// </summary>
public sealed class EntitlementsProviderTests : IAsyncLifetime
{
    private const string API_KEY = "test-key";
    private const string PRODUCT = "billing";
    private const int FRESH_TTL_SECONDS = EntitlementsProviderOptions.DEFAULT_FRESH_TTL_SECONDS;

    /// <summary>
    /// Port 0 lets the server take a free port. BaseAddress reports the bound port only after
    /// InitializeAsync has started the server, and CreateProvider relies on that.
    /// </summary>
    private readonly MiriDexServiceStandIn _service = new(
    [
        "--urls=http://127.0.0.1:0",
        $"--MiriDex:ApiKey={API_KEY}",
        "--Logging:LogLevel:Default=Warning",
    ]);
    /// <summary>
    /// The memory cache and the provider share this clock, so one Advance moves cache expiry and
    /// stale age together.
    /// </summary>
    private readonly ManualClock _clock = new();
    private readonly MeterListener _meterListener = new();
    /// <summary>
    /// Pairs of instrument name and product tag value, filled by Record from the listener's
    /// callbacks.
    /// </summary>
    private readonly ConcurrentQueue<(string Instrument, object? Product)> _measurements = new();
    /// <summary>
    /// Every provider built during the test, kept so it can be disposed; Logs reads the most recent
    /// one.
    /// </summary>
    private readonly List<ServiceProvider> _serviceProviders = [];

    public async Task InitializeAsync()
    {
        // Only instruments of the provider's meter are enabled; Start also reports instruments
        // that were published before it.
        _meterListener.InstrumentPublished = (instrument, listener) =>
        {
            if (instrument.Meter.Name == EntitlementsProviderTelemetry.METER_NAME)
            {
                listener.EnableMeasurementEvents(instrument);
            }
        };
        // Only long and double measurements reach Record; other value types are not seen.
        _meterListener.SetMeasurementEventCallback<long>(
            (instrument, _, tags, _) => Record(instrument, tags));
        _meterListener.SetMeasurementEventCallback<double>(
            (instrument, _, tags, _) => Record(instrument, tags));
        _meterListener.Start();
        // This must run before any test calls CreateProvider, which reads the bound BaseAddress.
        await _service.StartAsync();
    }

    public async Task DisposeAsync()
    {
        _meterListener.Dispose();
        // Providers are disposed before the service they called.
        foreach (var serviceProvider in _serviceProviders)
        {
            await serviceProvider.DisposeAsync();
        }

        await _service.DisposeAsync();
    }

    [Fact]
    public void Registration_refuses_a_blank_product_and_invalid_options()
    {
        // A whitespace-only product is refused by the registration call itself.
        _ = Assert.Throws<ArgumentException>(
            () => new ServiceCollection().AddMiriDexEntitlements(new ConfigurationBuilder().Build(), " "));
        // Options validation fails inside CreateProvider. A fresh lifetime of zero seconds is
        // refused, and so is 99, which names no EntitlementStatus.
        _ = Assert.Throws<OptionsValidationException>(
            () => CreateProvider(("MiriDex:Entitlements:FreshTtlSeconds", "0")));
        _ = Assert.Throws<OptionsValidationException>(
            () => CreateProvider(("MiriDex:Entitlements:DegradedStatus", "99")));
    }

    [Fact]
    public async Task Remote_lookup_normalizes_the_product_and_falls_back_to_the_registered_one()
    {
        var account = NewReference();
        var tenant = NewReference(CustomerReferenceKind.Tenant);
        _service.SetCustomer(PRODUCT, account, ActiveResponse());
        _service.SetCustomer(PRODUCT, tenant, ActiveResponse());
        var provider = CreateProvider();

        var byPaddedProduct = await provider.GetAsync(new EntitlementsRequest(account, " Billing "));
        var byBlankProduct = await provider.GetAsync(new EntitlementsRequest(tenant, " "));

        Assert.Equal(EntitlementStatus.Active, byPaddedProduct.Status);
        Assert.Equal(ActiveResponse().Features, byPaddedProduct.Features);
        Assert.Equal(EntitlementStatus.Active, byBlankProduct.Status);
        // The latency measurement is tagged with the normalized product.
        Assert.Contains((EntitlementsProviderTelemetry.LATENCY_METRIC_NAME, PRODUCT), _measurements);
    }

    [Fact]
    public async Task Fresh_entry_answers_without_calling_the_service()
    {
        var account = NewReference();
        _service.SetCustomer(PRODUCT, account, ActiveResponse());
        var provider = CreateProvider();
        _ = await provider.GetAsync(new EntitlementsRequest(account, PRODUCT));
        // With the service stopped, an Active answer can only come from the cached entry.
        await _service.StopAsync();

        var response = await provider.GetAsync(new EntitlementsRequest(account, PRODUCT));

        Assert.Equal(EntitlementStatus.Active, response.Status);
        Assert.Contains((EntitlementsProviderTelemetry.CACHE_HITS_METRIC_NAME, PRODUCT), _measurements);
        // A cache hit is not a fail-open, so that counter must record nothing.
        Assert.DoesNotContain(_measurements, measurement => measurement.Instrument == EntitlementsProviderTelemetry.FAIL_OPEN_METRIC_NAME);
    }

    [Fact]
    public async Task Not_found_gives_none_and_drops_the_last_known_good_answer()
    {
        var unknown = NewReference();
        var forgotten = NewReference();
        _service.SetCustomer(PRODUCT, forgotten, ActiveResponse());
        var provider = CreateProvider();

        var unknownResponse = await provider.GetAsync(new EntitlementsRequest(unknown, PRODUCT));
        _ = await provider.GetAsync(new EntitlementsRequest(forgotten, PRODUCT));
        _service.ForgetCustomer(PRODUCT, forgotten);
        // Past the fresh lifetime, the next lookup reaches the service and gets a 404, which gives
        // None.
        _clock.Advance(TimeSpan.FromSeconds(FRESH_TTL_SECONDS + 1));
        var forgottenResponse = await provider.GetAsync(new EntitlementsRequest(forgotten, PRODUCT));
        // Past the not-found lifetime and with the service down, the answer is Unknown, as with no
        // last known good answer, and not the earlier Active: the 404 discarded that entry.
        _clock.Advance(TimeSpan.FromSeconds(EntitlementsProviderOptions.NOT_FOUND_TTL_SECONDS + 1));
        await _service.StopAsync();
        var afterOutage = await provider.GetAsync(new EntitlementsRequest(forgotten, PRODUCT));

        Assert.Equal(EntitlementStatus.None, unknownResponse.Status);
        Assert.Empty(unknownResponse.Features);
        Assert.Equal(EntitlementStatus.None, forgottenResponse.Status);
        Assert.Equal(EntitlementStatus.Unknown, afterOutage.Status);
    }

    [Fact]
    public async Task Rejected_credentials_give_the_degraded_status_and_log_the_http_status()
    {
        var account = NewReference();
        _service.SetCustomer(PRODUCT, account, ActiveResponse());
        var provider = CreateProvider(
            ("MiriDex:ApiKey", "wrong-key"),
            ("MiriDex:Entitlements:DegradedStatus", nameof(EntitlementStatus.None)));

        var response = await provider.GetAsync(new EntitlementsRequest(account, PRODUCT));

        Assert.Equal(EntitlementStatus.None, response.Status);
        Assert.Empty(response.Features);
        // Exactly one Error record is logged, and it names the rejected HTTP status.
        var error = Assert.Single(Logs(), log => log.Level == LogLevel.Error);
        Assert.Contains("HTTP status: Unauthorized", error.Message);
    }

    [Fact]
    public async Task Outage_after_the_fresh_entry_expires_falls_open_to_the_last_known_good_answer()
    {
        var account = NewReference();
        _service.SetCustomer(PRODUCT, account, ActiveResponse());
        var provider = CreateProvider();
        _ = await provider.GetAsync(new EntitlementsRequest(account, PRODUCT));
        // Thirty seconds past the fresh lifetime, the entry is stale but is still served as the
        // last known good answer.
        _clock.Advance(TimeSpan.FromSeconds(FRESH_TTL_SECONDS + 30));
        await _service.StopAsync();

        var response = await provider.GetAsync(new EntitlementsRequest(account, PRODUCT));

        Assert.Equal(EntitlementStatus.Active, response.Status);
        Assert.Equal(ActiveResponse().Features, response.Features);
        Assert.Contains((EntitlementsProviderTelemetry.FAIL_OPEN_METRIC_NAME, PRODUCT), _measurements);
        var warning = Assert.Single(Logs(), log => log.Level == LogLevel.Warning);
        // The stale age counts from when the entry was fetched, so it equals the whole advance,
        // FRESH_TTL_SECONDS + 30.
        Assert.Contains($"stale age is {FRESH_TTL_SECONDS + 30} seconds", warning.Message);
    }

    [Fact]
    public async Task Outage_without_a_last_known_good_answer_gives_the_configured_degraded_status()
    {
        // Using Active as the degraded status shows that the configured value comes back, not the
        // default. Features stay empty because nothing was ever fetched.
        var provider = CreateProvider(("MiriDex:Entitlements:DegradedStatus", nameof(EntitlementStatus.Active)));
        await _service.StopAsync();

        var response = await provider.GetAsync(new EntitlementsRequest(NewReference(), PRODUCT));

        Assert.Equal(EntitlementStatus.Active, response.Status);
        Assert.Empty(response.Features);
        Assert.Contains((EntitlementsProviderTelemetry.DEGRADED_METRIC_NAME, PRODUCT), _measurements);
        _ = Assert.Single(Logs(), log => log.Level == LogLevel.Error);
    }

    [Fact]
    public async Task Invalid_requests_and_the_callers_cancellation_throw()
    {
        var provider = CreateProvider();
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled up front, so the last call must throw without a result.
        await cancellation.CancelAsync();

        _ = await Assert.ThrowsAsync<ArgumentNullException>(
            () => provider.GetAsync(null!));
        // Guid.Empty is refused as a customer id, and 99 is no defined CustomerReferenceKind.
        _ = await Assert.ThrowsAsync<ArgumentException>(
            () => provider.GetAsync(new EntitlementsRequest(new CustomerReference(CustomerReferenceKind.Account, Guid.Empty), PRODUCT)));
        _ = await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => provider.GetAsync(new EntitlementsRequest(new CustomerReference((CustomerReferenceKind)99, Guid.NewGuid()), PRODUCT)));
        // Refused before the timed part of the lookup, so nothing was measured or asked.
        Assert.Empty(_measurements);
        // ThrowsAnyAsync also accepts TaskCanceledException and other subclasses.
        _ = await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => provider.GetAsync(new EntitlementsRequest(NewReference(), PRODUCT), cancellation.Token));
    }

    /// <summary>
    /// A new GUID per call keeps the customers and cache entries of different calls apart.
    /// </summary>
    private static CustomerReference NewReference(CustomerReferenceKind kind = CustomerReferenceKind.Account)
    {
        return new CustomerReference(kind, Guid.NewGuid());
    }

    private static EntitlementsResponse ActiveResponse()
    {
        // A new instance is built on each call, and Assert.Equal compares its Features by content.
        return new EntitlementsResponse(
            "customer-1",
            EntitlementStatus.Active,
            new Dictionary<string, int> { ["seats"] = 5 },
            ExpiresAt: null);
    }

    private IEntitlementsProvider CreateProvider(params (string Key, string Value)[] settings)
    {
        var values = new Dictionary<string, string?>
        {
            ["MiriDex:BaseAddress"] = _service.BaseAddress.ToString(),
            ["MiriDex:ApiKey"] = API_KEY,
        };
        // Later settings replace the defaults, so ("MiriDex:ApiKey", "wrong-key") overrides
        // API_KEY.
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        // The cache gets the same manual clock as the provider's TimeProvider.
        var services = new ServiceCollection()
            .AddSingleton<TimeProvider>(_clock)
            .AddFakeLogging()
            .AddMiriDexEntitlements(new ConfigurationBuilder().AddInMemoryCollection(values).Build(), PRODUCT)
            .Configure<MemoryCacheOptions>(options => options.Clock = _clock);
        var serviceProvider = services.BuildServiceProvider();
        _serviceProviders.Add(serviceProvider);

        return serviceProvider.GetRequiredService<IEntitlementsProvider>();
    }

    private IEnumerable<FakeLogRecord> Logs()
    {
        // Only the latest provider's collector is read, filtered to the provider's log category,
        // so a test sees the logs of the provider it built last.
        return _serviceProviders[^1]
            .GetFakeLogCollector()
            .GetSnapshot()
            .Where(log => log.Category == "MiriDex.Client.Entitlements.CachedFailOpenEntitlementsProvider");
    }

    /// <summary>
    /// Adds one entry per "product" tag. Measurements without that tag are not recorded, so the
    /// empty check in the invalid-request test covers only tagged ones.
    /// </summary>
    private void Record(Instrument instrument, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        foreach (var tag in tags)
        {
            if (tag.Key == "product")
            {
                _measurements.Enqueue((instrument.Name, tag.Value));
            }
        }
    }

    /// <summary>
    /// One clock for the memory cache's expiry and the provider's stale age, moved by the test.
    /// </summary>
    private sealed class ManualClock : TimeProvider, ISystemClock
    {
        /// <summary>
        /// Starts at the real current time and moves only through Advance.
        /// </summary>
        public DateTimeOffset UtcNow { get; private set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Code reading TimeProvider and code reading ISystemClock see the same value.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => UtcNow;

        public void Advance(TimeSpan by) => UtcNow += by;
    }
}

using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace MiriDex.Client.Entitlements;

/// <summary>
/// Provides the ActivitySource and Meter for entitlements provider instrumentation.
/// </summary>
/// <remarks>
/// This singleton class hosts the ActivitySource, Meter and metrics counters
/// for cache hits, fail‑opens and degraded responses plus latency tracking.
/// </remarks>
public sealed class EntitlementsProviderTelemetry : IDisposable
{
    public const string ACTIVITY_SOURCE_NAME = "MiriDex.Client.Entitlements";
    public const string METER_NAME = "MiriDex.Client.Entitlements";
    public const string CACHE_HITS_METRIC_NAME = "entitlements_provider_cache_hits_total";
    public const string FAIL_OPEN_METRIC_NAME = "entitlements_provider_failopen_total";
    public const string DEGRADED_METRIC_NAME = "entitlements_provider_degraded_total";
    public const string LATENCY_METRIC_NAME = "entitlements_provider_latency_ms";

    private readonly ActivitySource _activitySource = new(ACTIVITY_SOURCE_NAME);
    private readonly Meter _meter = new(METER_NAME);
    private readonly Counter<long> _cacheHits;
    private readonly Counter<long> _degraded;
    private readonly Counter<long> _failOpen;
    private readonly Histogram<double> _latency;

    /// <summary>
    /// Initializes a new instance of the <see cref="EntitlementsProviderTelemetry"/> class.
    /// </summary>
    /// <remarks>
    /// This constructor sets up the ActivitySource and Meter instances,
    /// and creates counters and histograms for tracking cache hits, fail‑opens,
    /// degraded responses and latency. Use this instance to start activities
    /// around provider operations and record telemetry for observability.
    /// </remarks>
    public EntitlementsProviderTelemetry()
    {
        _cacheHits = _meter.CreateCounter<long>(CACHE_HITS_METRIC_NAME);
        _failOpen = _meter.CreateCounter<long>(FAIL_OPEN_METRIC_NAME);
        _degraded = _meter.CreateCounter<long>(DEGRADED_METRIC_NAME);
        _latency = _meter.CreateHistogram<double>(
            LATENCY_METRIC_NAME,
            unit: "ms");
    }

    /// <summary>
    /// StartActivity returns null when nothing listens, so callers must use null-conditional access
    /// on the result.
    /// </summary>
    internal Activity? StartGet(string product)
    {
        var activity = _activitySource.StartActivity(
            "entitlements.provider.get",
            ActivityKind.Internal);

        activity?.SetTag("product", product);

        return activity;
    }

    internal void RecordCacheHit(string product)
    {
        _cacheHits.Add(1, new KeyValuePair<string, object?>("product", product));
    }

    internal void RecordFailOpen(string product)
    {
        _failOpen.Add(1, new KeyValuePair<string, object?>("product", product));
    }

    internal void RecordDegraded(string product)
    {
        _degraded.Add(1, new KeyValuePair<string, object?>("product", product));
    }

    internal void RecordLatency(string product, double milliseconds)
    {
        // Values are milliseconds, matching the unit declared on the histogram.
        _latency.Record(
            milliseconds,
            new KeyValuePair<string, object?>("product", product));
    }

    /// <summary>
    /// Releases all resources used by this instance, including the activity source and meter.
    /// </summary>
    public void Dispose()
    {
        _activitySource.Dispose();
        _meter.Dispose();
    }
}

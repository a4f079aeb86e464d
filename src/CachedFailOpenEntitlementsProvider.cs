/*
 * Serves entitlements for a customer reference and product. It checks a short-lived fresh cache
 * entry first, then calls the remote client, and falls back when that call fails. Each successful
 * call stores one entry under two keys with different lifetimes, and the longer-lived key is read
 * only after an unexpected failure, so stale data is returned instead of an error. A not-found
 * answer caches an empty response briefly and deletes the long-lived entry. Rejected credentials,
 * or a failure with no fallback entry, yield a degraded response whose status comes from options.
 * Telemetry counts cache hits, fail-opens and degraded results, and records latency for each call
 * that passes validation.
 */
using System.Diagnostics;
using MiriDex.Client.Entitlements.Caching;
using MiriDex.Contracts.Entitlements;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MiriDex.Client.Entitlements;

/// <summary>
/// Provides fresh entitlements with fail-open caching and resilience.
/// </summary>
/// <remarks>
/// This provider maintains two cache tiers:
/// — fresh cache holds the latest successful response for the configured fresh TTL;
/// — last-known-good cache holds the newest successful response for the configured longer TTL.
///
/// It preserves the distinction between “customer not found” and “unable to determine entitlements”.
/// </remarks>
internal sealed partial class CachedFailOpenEntitlementsProvider : IEntitlementsProvider
{
    private readonly IMiriDexClient _client;
    private readonly IMemoryCache _cache;
    private readonly EntitlementsProviderOptions _options;
    /// <summary>
    /// Already trimmed and lowercased at registration; used whenever a request leaves its product
    /// blank.
    /// </summary>
    private readonly string _registeredProduct;
    private readonly ILogger<CachedFailOpenEntitlementsProvider> _logger;
    private readonly EntitlementsProviderTelemetry _telemetry;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="CachedFailOpenEntitlementsProvider"/> class.
    /// </summary>
    /// <param name="client">The underlying MiriDex client for remote requests.</param>
    /// <param name="cache">Memory cache instance.</param>
    /// <param name="options">Options controlling TTLs and degraded status.</param>
    /// <param name="timeProvider">Provider for current time used in caching logic.</param>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <param name="telemetry">Telemetry for distributed tracing and metrics.</param>
    /// <param name="registeredProduct">Registered product identifier from configuration.</param>
    public CachedFailOpenEntitlementsProvider(
        IMiriDexClient client,
        IMemoryCache cache,
        IOptions<EntitlementsProviderOptions> options,
        TimeProvider timeProvider,
        ILogger<CachedFailOpenEntitlementsProvider> logger,
        EntitlementsProviderTelemetry telemetry,
        EntitlementsProviderProduct registeredProduct)
    {
        _client = client;
        _cache = cache;
        _logger = logger;
        _options = options.Value;
        _registeredProduct = registeredProduct.Value;
        _telemetry = telemetry;
        _timeProvider = timeProvider;
    }

    public async Task<EntitlementsResponse> GetAsync(EntitlementsRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before the timestamp and activity start, so invalid requests record no
        // latency or trace.
        ValidateReference(request.Reference);

        // Normalizing here makes " Pro " and "pro" share the same cache keys and telemetry tag.
        var product = ResolveProduct(request.Product);
        var freshKey = EntitlementsCacheKeys.CreateFresh(product, request.Reference);
        var lastKnownGoodKey = EntitlementsCacheKeys.CreateLastKnownGood(product, request.Reference);
        // Taken before the activity starts, so latency covers cache lookups, the remote call and
        // fallbacks.
        var startedAt = Stopwatch.GetTimestamp();
        using var activity = _telemetry.StartGet(product);

        try
        {
            // A stored null counts as a miss and falls through to the remote call.
            if (_cache.TryGetValue(freshKey, out EntitlementsCacheEntry? freshEntry)
                && freshEntry is not null)
            {
                _telemetry.RecordCacheHit(product);
                activity?.SetTag("source", "fresh");

                return freshEntry.Response;
            }

            try
            {
                // The resolved product replaces the caller's, so the remote request and both cache
                // keys agree.
                var response = await _client
                    .GetEntitlementsAsync(
                        request with { Product = product },
                        cancellationToken)
                    .ConfigureAwait(false);
                // One entry is stored under both keys, and its RetrievedAt later gives the stale
                // age on the fallback path.
                var entry = new EntitlementsCacheEntry(response, _timeProvider.GetUtcNow());

                _ = _cache.Set(
                    freshKey,
                    entry,
                        TimeSpan.FromSeconds(_options.FreshTtlSeconds));

                // With the defaults, the fresh key expires after 300 s and this key after 86,400
                // s, so a failure in between can return data up to a day old.
                _ = _cache.Set(
                    lastKnownGoodKey,
                    entry,
                        TimeSpan.FromSeconds(_options.LastKnownGoodTtlSeconds));

                activity?.SetTag("source", "remote");

                return response;
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation the caller requested propagates; an OperationCanceledException
                // without a cancelled token falls to the general handler and may fail open.
                throw;
            }
            catch (MiriDexNotFoundException)
            {
                // Not-found is treated as an answer rather than a failure: empty entitlements with
                // status None, kept distinct from the configured degraded status.
                var emptyResponse = new EntitlementsResponse(
                    string.Empty,
                    EntitlementStatus.None,
                    new Dictionary<string, int>(),
                        ExpiresAt: null);
                var emptyEntry = new EntitlementsCacheEntry(
                    emptyResponse,
                    _timeProvider.GetUtcNow());

                // Cached for only 60 s, so a customer created later is seen soon after.
                _ = _cache.Set(
                    freshKey,
                    emptyEntry,
                    TimeSpan.FromSeconds(EntitlementsProviderOptions.NOT_FOUND_TTL_SECONDS));
                // Removing the long-lived entry stops an older successful response from being
                // served on a later failure for a customer that no longer exists.
                _cache.Remove(lastKnownGoodKey);

                LogNotFound(_logger, request.Reference.Value, product);

                return emptyResponse;
            }
            catch (MiriDexUnauthorizedException exception)
            {
                // Rejected credentials skip the stale fallback and cache nothing, so every call
                // retries the remote service.
                _telemetry.RecordDegraded(product);
                LogUnauthorized(
                    _logger,
                    request.Reference.Value,
                        product,
                        exception.StatusCode.ToString());

                return CreateDegradedResponse();
            }
            catch (Exception exception)
            {
                // Any other exception tries the long-lived entry, and the degraded response is
                // returned only when that entry is absent.
                if (_cache.TryGetValue(lastKnownGoodKey, out EntitlementsCacheEntry? staleEntry)
                    && staleEntry is not null)
                {
                    var age = _timeProvider.GetUtcNow() - staleEntry.RetrievedAt;
                    // Clamped at zero in case the clock reads earlier than the stored time; an
                    // entry retrieved 330.5 s ago logs 330.5.
                    var ageSeconds = Math.Max(0, age.TotalSeconds);

                    _telemetry.RecordFailOpen(product);
                    activity?.SetTag("source", "stale");
                    LogFailOpen(
                        _logger,
                        request.Reference.Value,
                            product,
                            ageSeconds,
                            exception.GetType().Name);

                    return staleEntry.Response;
                }

                _telemetry.RecordDegraded(product);
                activity?.SetTag("source", "degraded");
                LogDegraded(
                    _logger,
                    request.Reference.Value,
                        product,
                        exception.GetType().Name);

                return CreateDegradedResponse();
            }
        }
        finally
        {
            // Runs in finally, so cache hits, remote calls, fallbacks and rethrown cancellations
            // are all measured.
            _telemetry.RecordLatency(
                product,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Builds a new response on each call, with an empty first string, no entitlements and the
    /// status configured as DegradedStatus.
    /// </summary>
    private EntitlementsResponse CreateDegradedResponse()
    {
        return new EntitlementsResponse(
            string.Empty,
                _options.DegradedStatus,
                new Dictionary<string, int>(),
                ExpiresAt: null);
    }

    /// <summary>
    /// For example, "  Pro " becomes "pro", while null, empty or whitespace returns the registered
    /// product unchanged.
    /// </summary>
    private string ResolveProduct(string product)
    {
        if (!string.IsNullOrWhiteSpace(product))
        {
            return product.Trim().ToLowerInvariant();
        }

        return _registeredProduct;
    }

    /// <summary>
    /// Rejects Guid.Empty and any kind value outside the enum's declared members before a cache key
    /// is built.
    /// </summary>
    private static void ValidateReference(CustomerReference reference)
    {
        if (reference.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "Customer reference cannot be empty.",
                    nameof(reference));
        }

        if (!Enum.IsDefined(reference.Kind))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reference),
                    "Unsupported customer reference kind.");
        }
    }

    /// <summary>
    /// Source-generated log methods: event 100 is the fail-open warning, 101 and 103 are errors for
    /// degraded and rejected credentials, and 102 is informational for not-found.
    /// </summary>
    [LoggerMessage(
        EventId = 100,
        Level = LogLevel.Warning,
        Message =
            "Using last known good entitlements for reference {ReferenceId}, product {Product}; stale age is {StaleAgeSeconds} seconds. Error type: {ErrorType}")]
    private static partial void LogFailOpen(
        ILogger logger,
        Guid referenceId,
        string product,
        double staleAgeSeconds,
        string errorType);

    [LoggerMessage(
        EventId = 101,
        Level = LogLevel.Error,
        Message =
            "Returning degraded entitlements for reference {ReferenceId}, product {Product}; no last known good value is available. Error type: {ErrorType}")]
    private static partial void LogDegraded(
        ILogger logger,
        Guid referenceId,
        string product,
        string errorType);

    [LoggerMessage(
        EventId = 102,
        Level = LogLevel.Information,
        Message =
            "No MiriDex customer exists for reference {ReferenceId}, product {Product}; caching empty entitlements.")]
    private static partial void LogNotFound(
        ILogger logger,
        Guid referenceId,
        string product);

    [LoggerMessage(
        EventId = 103,
        Level = LogLevel.Error,
        Message =
            "MiriDex rejected credentials for reference {ReferenceId}, product {Product}. HTTP status: {StatusCode}")]
    private static partial void LogUnauthorized(
        ILogger logger,
        Guid referenceId,
        string product,
        string statusCode);
}

using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Polly;
using Polly.Retry;
using Polly.Timeout;

namespace Mivatix.DESC.Client;

/// <summary>
/// These keys are read from HttpRequestMessage.Options. Only the interactive policy reads the two
/// timeout keys. DisableRetry applies wherever ShouldRetryAsync is the retry predicate.
/// </summary>
public static class ResilienceKeys
{
	/// <summary>Overrides <see cref="HttpStandardResilienceOptions.AttemptTimeout"/> for a single request.</summary>
	public static readonly HttpRequestOptionsKey<TimeSpan> AttemptTimeout =
		new("DESC.Resilience.AttemptTimeout");

	/// <summary>Overrides <see cref="HttpStandardResilienceOptions.TotalRequestTimeout"/> for a single request.</summary>
	public static readonly HttpRequestOptionsKey<TimeSpan> TotalTimeout =
		new("DESC.Resilience.TotalTimeout");

	/// <summary>Disables retries for a single request. Useful for user-initiated SAVE / VERIFY where stacked retries amplify perceived slowness.</summary>
	public static readonly HttpRequestOptionsKey<bool> DisableRetry =
		new("DESC.Resilience.DisableRetry");
}

public static class ExtensionMethods
{
	/// <summary>
	/// Wires <see cref="ResilienceHttpClientBuilderExtensions.AddStandardResilienceHandler"/>
	/// for user-initiated workflows (save / verify / search). Tight per-attempt timeout
	/// and generous total budget so a connect timeout still leaves room for a retry;
	/// lenient circuit breaker that does not open under realistic load.
	/// </summary>
	public static IHttpClientBuilder AddInteractiveApiResilience(
		this IHttpClientBuilder builder,
		TimeSpan? attemptTimeout = null,
		TimeSpan? totalTimeout = null)
	{
		var attempt = attemptTimeout ?? TimeSpan.FromSeconds(8);
		var total = totalTimeout ?? TimeSpan.FromSeconds(25);
		// Three full 8 s attempts plus backoff exceed 25 s, so with the defaults the total timeout
		// can end the last attempt early.
		EnsureTotalExceedsAttempt(ref total, attempt);

		builder.AddStandardResilienceHandler(configure =>
		{
			configure.AttemptTimeout.Timeout = attempt;
			// A value on the request replaces the configured one as it is, without the
			// total-above-attempt adjustment.
			configure.AttemptTimeout.TimeoutGenerator = args =>
				GetTimeoutFromRequest(args.Context, ResilienceKeys.AttemptTimeout, attempt);

			configure.TotalRequestTimeout.Timeout = total;
			configure.TotalRequestTimeout.TimeoutGenerator = args =>
				GetTimeoutFromRequest(args.Context, ResilienceKeys.TotalTimeout, total);

			// Two retries means at most three attempts.
			configure.Retry.MaxRetryAttempts = 2;
			configure.Retry.Delay = TimeSpan.FromMilliseconds(500);
			configure.Retry.MaxDelay = TimeSpan.FromSeconds(4);
			configure.Retry.BackoffType = DelayBackoffType.Exponential;
			configure.Retry.UseJitter = true;
			configure.Retry.ShouldHandle = ShouldRetryAsync;

			// Generous breaker: it requires a near-total failure ratio over a large sample
			// before opening, and breaks for a short duration so the searcher recovers fast.
			configure.CircuitBreaker.SamplingDuration = TimeSpan.FromTicks(
				Math.Max(attempt.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
			// Opens only when at least 990 of at least 1000 sampled requests fail within the
			// window.
			configure.CircuitBreaker.MinimumThroughput = 1000;
			configure.CircuitBreaker.FailureRatio = 0.99;
			configure.CircuitBreaker.BreakDuration = TimeSpan.FromSeconds(5);
		});

		return builder;
	}

	/// <summary>
	/// Wires <see cref="ResilienceHttpClientBuilderExtensions.AddStandardResilienceHandler"/>
	/// for background / scheduled workflows (TMDb enrichment, large imports). Longer per-attempt
	/// budget so a slow upstream is tolerated, deeper retry, and a circuit breaker that opens
	/// only after half of a small sample fails.
	/// </summary>
	public static IHttpClientBuilder AddBackgroundApiResilience(
		this IHttpClientBuilder builder,
		TimeSpan? attemptTimeout = null,
		TimeSpan? totalTimeout = null)
	{
		var attempt = attemptTimeout ?? TimeSpan.FromSeconds(15);
		var total = totalTimeout ?? TimeSpan.FromSeconds(90);
		EnsureTotalExceedsAttempt(ref total, attempt);

		builder.AddStandardResilienceHandler(configure =>
		{
			configure.AttemptTimeout.Timeout = attempt;
			// No timeout generators here, so the per-request timeout keys have no effect on
			// background clients.
			configure.TotalRequestTimeout.Timeout = total;

			// Up to four attempts. Delays start near 1 s, grow exponentially and are capped at 30
			// s.
			configure.Retry.MaxRetryAttempts = 3;
			configure.Retry.Delay = TimeSpan.FromSeconds(1);
			configure.Retry.MaxDelay = TimeSpan.FromSeconds(30);
			configure.Retry.BackoffType = DelayBackoffType.Exponential;
			configure.Retry.UseJitter = true;
			configure.Retry.ShouldHandle = ShouldRetryAsync;

			// The window is the larger of 30 s and twice the attempt timeout. 15 s gives 30 s and
			// 20 s gives 40 s. This keeps it at least double the attempt timeout, as the standard
			// options validation requires.
			configure.CircuitBreaker.SamplingDuration = TimeSpan.FromTicks(
				Math.Max(attempt.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
			// Opens when at least half of at least 8 sampled requests fail.
			configure.CircuitBreaker.MinimumThroughput = 8;
			configure.CircuitBreaker.FailureRatio = 0.5;
			configure.CircuitBreaker.BreakDuration = TimeSpan.FromSeconds(60);
		});

		return builder;
	}

	private static ValueTask<TimeSpan> GetTimeoutFromRequest(
		ResilienceContext context,
		HttpRequestOptionsKey<TimeSpan> key,
		TimeSpan fallback)
	{
		var request = context.GetRequestMessage();
		return ValueTask.FromResult(
			request is not null && request.Options.TryGetValue(key, out var value)
				? value
				: fallback);
	}

	/// <summary>
	/// DisableRetry is checked first, so it wins even over transient failures. An
	/// HttpRequestException or an attempt's timeout is always retried. Any other exception is not,
	/// since Result is then null and matches no status.
	/// </summary>
	private static ValueTask<bool> ShouldRetryAsync(RetryPredicateArguments<HttpResponseMessage> args)
	{
		var request = args.Context.GetRequestMessage();
		if (request is not null && request.Options.TryGetValue(ResilienceKeys.DisableRetry, out var disabled) && disabled)
		{
			return new ValueTask<bool>(false);
		}

		if (args.Outcome.Exception is HttpRequestException or TimeoutRejectedException)
		{
			return new ValueTask<bool>(true);
		}

		return new ValueTask<bool>(args.Outcome.Result?.StatusCode is HttpStatusCode.RequestTimeout
			or HttpStatusCode.TooManyRequests
			or HttpStatusCode.BadGateway
			or HttpStatusCode.ServiceUnavailable
			or HttpStatusCode.GatewayTimeout);
	}

	private static void EnsureTotalExceedsAttempt(ref TimeSpan total, TimeSpan attempt)
	{
		// Equal values also trigger this. With attempt 8 s and total 8 s, total becomes 24 s.
		if (total <= attempt)
		{
			total = TimeSpan.FromTicks(attempt.Ticks * 3);
		}
	}

	/// <summary>Compatibility shim — prefer <see cref="AddInteractiveApiResilience"/> or <see cref="AddBackgroundApiResilience"/>.</summary>
	[Obsolete("Use AddInteractiveApiResilience or AddBackgroundApiResilience instead. This shim preserves the old single-knob behaviour.")]
	public static IHttpClientBuilder AddApiPolicyHandler(
		this IHttpClientBuilder builder,
		TimeSpan timeout,
		bool enableResilience = true)
	{
		// With resilience off, no handler is added and the timeout argument is ignored.
		if (!enableResilience) return builder;
		builder.AddStandardResilienceHandler(configure =>
		{
			configure.Retry.ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
				.HandleResult(static response => response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
				.Handle<HttpRequestException>()
				.Handle<TimeoutException>()
				.Handle<TimeoutRejectedException>();
			configure.AttemptTimeout.Timeout = timeout;
			// The library default total stays unless it is not above the new attempt timeout. A 20
			// s attempt then gives 60 s.
			if (configure.TotalRequestTimeout.Timeout <= configure.AttemptTimeout.Timeout)
			{
				configure.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(configure.AttemptTimeout.Timeout.TotalSeconds * 3);
			}

			// The window is exactly twice the attempt timeout, with no 30 s floor: 10 s gives 20
			// s.
			configure.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(configure.AttemptTimeout.Timeout.TotalSeconds * 2);
		});
		return builder;
	}
    public static void SetTypeInfoResolver<T>(this System.Text.Json.JsonSerializerOptions settings) where T : System.Text.Json.Serialization.JsonSerializerContext, new ()
    {
        ArgumentNullException.ThrowIfNull(settings);

        // When reflection is on by default, T is never created.
        settings.TypeInfoResolver = System.Text.Json.JsonSerializer.IsReflectionEnabledByDefault
            ? new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
            : new T();
    }
}

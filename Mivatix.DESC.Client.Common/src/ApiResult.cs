#nullable enable
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

/// <summary>
/// Result of an API call that returned an <c>ApiResult</c> (HTTP 200) and an optional typed transport failure
/// from the Microsoft.Extensions.Http.Resilience pipeline.
/// </summary>
/// <typeparam name="T">The type of <c>Result</c> the API returns as the Ok-shape success response.</typeparam>
/// <typeparam name="TProblem">The type of <c>Problem</c> the API declares.</typeparam>
public abstract record ApiResult<T, TProblem> where TProblem : class, IProblemDetails
{
    /// <summary>
    /// The private constructor means only the four nested records can derive from this type, so
    /// every instance is exactly one of Ok, Problem, Failure or Cancelled. A new case must be added
    /// here and handled by each Try method.
    /// </summary>
    private ApiResult() { }

    /// <summary>HTTP 200 with an <c>Ok</c> result. The unwrapped <c>T</c> payload.</summary>
    /// <param name="Value">The unwrapped result payload.</param>
    public sealed record Ok(T Value) : ApiResult<T, TProblem>;

    /// <summary>HTTP 200 with a <c>Problem</c> result.</summary>
    /// <param name="Details">The typed problem.</param>
    public sealed record Problem(TProblem Details) : ApiResult<T, TProblem>;

    /// <summary>Non-API failure: network, timeout, circuit-open, or unexpected protocol error.</summary>
    /// <param name="Exception">The underlying exception.</param>
    public sealed record Failure(Exception Exception) : ApiResult<T, TProblem>;

    /// <summary>The call was cancelled before completion.</summary>
    public sealed record Cancelled : ApiResult<T, TProblem>;

    /// <summary>Tries to access the success payload.</summary>
    /// <param name="value">The unwrapped result payload when successful.</param>
    /// <returns><see langword="true"/> if the call returned an API success response; otherwise <see langword="false"/>.</returns>
    public bool TryOk([MaybeNullWhen(false)] out T value)
    {
        // Each nested record is sealed, so a type test is enough to pick the case. No flag has to
        // be kept in step with the type.
        if (this is Ok ok)
        {
            // T is unconstrained, so a success can still carry null or a default value. Only the
            // true return marks success.
            value = ok.Value;
            return true;
        }

        // Use default! rather than null because T may be a value type, where this yields its zero
        // value. MaybeNullWhen(false) tells callers not to read it.
        value = default!;
        return false;
    }

    /// <summary>Tries to access the problem response.</summary>
    /// <param name="details">The typed problem when the API returned one.</param>
    /// <returns><see langword="true"/> if the call returned a problem response; otherwise <see langword="false"/>.</returns>
    public bool TryProblem([MaybeNullWhen(false)] out TProblem details)
    {
        if (this is Problem problem)
        {
            details = problem.Details;
            return true;
        }

        // TProblem is constrained to class, so null is a valid placeholder. The attribute covers
        // the false path.
        details = null!;
        return false;
    }

    /// <summary>Tries to access the transport failure.</summary>
    /// <param name="exception">The underlying transport or cancellation exception when the call did not produce an API response.</param>
    /// <returns><see langword="true"/> if the call failed outside the API success and problem response shapes; otherwise <see langword="false"/>.</returns>
    public bool TryFailure([MaybeNullWhen(false)] out Exception exception)
    {
        if (this is Failure failure)
        {
            exception = failure.Exception;
            return true;
        }

        // A Cancelled result also lands here and returns false. Cancellation carries no exception
        // and is reported only through IsCancelled.
        exception = null!;
        return false;
    }

    /// <summary>Gets a value indicating whether the call was cancelled before completion.</summary>
    public bool IsCancelled => this is Cancelled;
}

/// <summary>
/// Result of an API call that returned no body (HTTP 204) with an optional <c>Problem</c> (HTTP 200) and
/// an optional typed transport failure from the resilience pipeline.
/// </summary>
/// <typeparam name="TProblem">The type of <c>Problem</c> the API declares.</typeparam>
public abstract record ApiResult<TProblem> where TProblem : class, IProblemDetails
{
    /// <summary>
    /// This has the same closed hierarchy as the typed variant. Ok has no payload here, so success
    /// is read through IsOk instead of a Try method.
    /// </summary>
    private ApiResult() { }

    /// <summary>HTTP 204 - the operation completed with no result body and declared no failures.</summary>
    public sealed record Ok : ApiResult<TProblem>;

    /// <summary>HTTP 200 with a <c>Problem</c> result.</summary>
    /// <param name="Details">The typed problem.</param>
    public sealed record Problem(TProblem Details) : ApiResult<TProblem>;

    /// <summary>Non-API failure: network, timeout, circuit-open, or unexpected protocol error.</summary>
    /// <param name="Exception">The underlying exception.</param>
    public sealed record Failure(Exception Exception) : ApiResult<TProblem>;

    /// <summary>The call was cancelled before completion.</summary>
    public sealed record Cancelled : ApiResult<TProblem>;

    /// <summary>Gets a value indicating whether the call returned the API member's declared no-content success shape.</summary>
    public bool IsOk => this is Ok;

    /// <summary>Tries to access the problem response.</summary>
    /// <param name="details">The typed problem when the API returned one.</param>
    /// <returns><see langword="true"/> if the call returned a problem response; otherwise <see langword="false"/>.</returns>
    public bool TryProblem([MaybeNullWhen(false)] out TProblem details)
    {
        if (this is Problem problem)
        {
            details = problem.Details;
            return true;
        }

        details = null!;
        return false;
    }

    /// <summary>Tries to access the transport failure.</summary>
    /// <param name="exception">The underlying transport or cancellation exception when the call did not produce an API response.</param>
    /// <returns><see langword="true"/> if the call failed outside the API success and problem response shapes; otherwise <see langword="false"/>.</returns>
    public bool TryFailure([MaybeNullWhen(false)] out Exception exception)
    {
        if (this is Failure failure)
        {
            exception = failure.Exception;
            return true;
        }

        exception = null!;
        return false;
    }

    /// <summary>Gets a value indicating whether the call was cancelled before completion.</summary>
    public bool IsCancelled => this is Cancelled;
}

/// <summary>
/// Maps a remote call's outcome to Ok, Cancelled, Problem or Failure. Exceptions from the call are
/// never rethrown; only null arguments throw.
/// </summary>
public static class ApiResult
{
	public static async Task<ApiResult<T, TProblem>> InvokeAsync<T, TProblem>(
		Func<CancellationToken, Task<T>> call,
		ILogger logger,
		CancellationToken cancellationToken)
		where TProblem : class, IProblemDetails
	{
		ArgumentNullException.ThrowIfNull(call);
		ArgumentNullException.ThrowIfNull(logger);

		// Catch order matters: a typed problem must be tested before the untyped filter, because
		// every IApiException<TProblem> is also an IApiException. Cancellation counts only when
		// the caller's own token was cancelled; other cancellations become Failure.
		try
		{
			var result = await call(cancellationToken).ConfigureAwait(false);
			return new ApiResult<T, TProblem>.Ok(result);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return new ApiResult<T, TProblem>.Cancelled();
		}
		catch (Exception ex) when (ex is IApiException<TProblem> typed)
		{
			logger.LogWarning(ex,
				"API problem ({Status}): {Detail}",
				typed.StatusCode, typed.Result.Detail);
			return new ApiResult<T, TProblem>.Problem(typed.Result);
		}
		catch (Exception ex) when (ex is IApiException other)
		{
			logger.LogError(ex, "API call failed ({Status})", other.StatusCode);
			return new ApiResult<T, TProblem>.Failure(ex);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Unexpected failure invoking API");
			return new ApiResult<T, TProblem>.Failure(ex);
		}
	}

	/// <summary>
	/// Same mapping for calls that return no value.
	/// </summary>
	public static async Task<ApiResult<TProblem>> InvokeAsync<TProblem>(
		Func<CancellationToken, Task> call,
		ILogger logger,
		CancellationToken cancellationToken)
		where TProblem : class, IProblemDetails
	{
		ArgumentNullException.ThrowIfNull(call);
		ArgumentNullException.ThrowIfNull(logger);

		try
		{
			await call(cancellationToken).ConfigureAwait(false);
			return new ApiResult<TProblem>.Ok();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return new ApiResult<TProblem>.Cancelled();
		}
		catch (Exception ex) when (ex is IApiException<TProblem> typed)
		{
			logger.LogWarning(ex,
				"API problem ({Status}): {Detail}",
				typed.StatusCode, typed.Result.Detail);
			return new ApiResult<TProblem>.Problem(typed.Result);
		}
		catch (Exception ex) when (ex is IApiException other)
		{
			logger.LogError(ex, "API call failed ({Status})", other.StatusCode);
			return new ApiResult<TProblem>.Failure(ex);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Unexpected failure invoking API");
			return new ApiResult<TProblem>.Failure(ex);
		}
	}
}

using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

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

namespace Mivatix.DESC.Client;

/// <summary>
/// Common surface of every <see cref="ApiException{TResult}"/>. Use this when you need
/// to handle any API error generically (e.g. show a toast) without knowing the specific
/// per-endpoint RFC 7807 problem type.
/// </summary>
public interface IApiException
{
	int StatusCode { get; }
	string Response { get; }
	IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }
}

/// <summary>
/// Per-endpoint API exception. <see cref="Result"/> is the typed RFC 7807 problem body
/// declared for that operation, so callers can branch on server-side
/// <c>type</c> values without re-parsing JSON.
/// </summary>
public interface IApiException<out TResult> : IApiException
{
	/// <summary>
	/// Covariant, so an exception carrying a derived problem type still matches a catch for its
	/// base TProblem in ApiResult.
	/// </summary>
	TResult Result { get; }
}

/// <summary>
/// Marker for the RFC 7807 problem schemas the server emits. Problem classes implement
/// this so <see cref="ApiResult"/> can match typed problems.
/// </summary>
public interface IProblemDetails
{
	string Type { get; }
	string Title { get; }
	int? Status { get; }
	/// <summary>
	/// ApiResult writes this into the warning log when it maps a typed problem.
	/// </summary>
	string Detail { get; }
	string Instance { get; }
}

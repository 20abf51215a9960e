#pragma warning disable 108, 114, 472, 612, 649, 1573, 1591, 8073, 3016, 8600, 8601, 8602, 8603, 8604, 8618, 8625, 8765

using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivatix.DESC.Client.Proxies.Upload;

[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial interface IClient
{
    /// <returns>The signed-in user's display name.</returns>
    /// <exception cref="ApiException">A server side error occurred.</exception>
    Task<ApiResponse<string>> ApiUploadWhoamiAsync(CancellationToken cancellationToken = default);

    /// <returns>The names the server gives filesets and requests.</returns>
    Task<ApiResponse<AliasSettings>> ApiUploadAliasSettingsAsync(CancellationToken cancellationToken = default);

    /// <returns>At most <paramref name="take"/> filesets whose id or title contains the query.</returns>
    Task<ApiResponse<ICollection<Fileset>>> ApiUploadSearchAsync(string query, int take, CancellationToken cancellationToken = default);

    /// <returns>True when the server accepts an upload of that many bytes into the fileset.</returns>
    Task<ApiResponse<bool>> ApiUploadInitializeAsync(Guid filesetId, long bytes, CancellationToken cancellationToken = default);

    /// <returns>The session id that the next part and the completion must send.</returns>
    Task<ApiResponse<string>> ApiUploadPartialAsync(Guid filesetId, FileParameter file, string sessionId, CancellationToken cancellationToken = default);

    /// <returns>True once the server has joined the parts of the session.</returns>
    Task<ApiResponse<bool>> ApiUploadPartialCompleteAsync(Guid filesetId, string sessionId, CancellationToken cancellationToken = default);

    /// <returns>The maintenance events that have not yet ended.</returns>
    Task<ApiResponse<ICollection<MaintenanceEvent>>> ApiUploadMaintenanceAsync(CancellationToken cancellationToken = default);
}

[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class Client : IClient
{
    private readonly HttpClient _httpClient;

    public Client(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>The server's address; requests go to paths below it.</summary>
    public string? BaseUrl { get; set; }

    public virtual Task<ApiResponse<string>> ApiUploadWhoamiAsync(CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<string>>(_httpClient, BaseUrl, HttpMethod.Get, "api/upload/whoami", null, cancellationToken);

    public virtual Task<ApiResponse<AliasSettings>> ApiUploadAliasSettingsAsync(CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<AliasSettings>>(_httpClient, BaseUrl, HttpMethod.Get, "api/upload/alias-settings", null, cancellationToken);

    public virtual Task<ApiResponse<ICollection<Fileset>>> ApiUploadSearchAsync(string query, int take, CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<ICollection<Fileset>>>(_httpClient, BaseUrl, HttpMethod.Get,
            $"api/upload/search?query={Uri.EscapeDataString(query ?? string.Empty)}&take={take}", null, cancellationToken);

    public virtual Task<ApiResponse<bool>> ApiUploadInitializeAsync(Guid filesetId, long bytes, CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<bool>>(_httpClient, BaseUrl, HttpMethod.Post,
            $"api/upload/initialize?filesetId={filesetId}&bytes={bytes}", null, cancellationToken);

    public virtual Task<ApiResponse<string>> ApiUploadPartialAsync(Guid filesetId, FileParameter file, string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        var content_ = new MultipartFormDataContent();
        var content_file_ = new StreamContent(file.Data);
        if (!string.IsNullOrEmpty(file.ContentType))
            content_file_.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
        content_.Add(content_file_, "file", file.FileName ?? "file");
        return ProxyTransport.SendAsync<ApiResponse<string>>(_httpClient, BaseUrl, HttpMethod.Post,
            $"api/upload/partial?filesetId={filesetId}&sessionId={Uri.EscapeDataString(sessionId ?? string.Empty)}", content_, cancellationToken);
    }

    public virtual Task<ApiResponse<bool>> ApiUploadPartialCompleteAsync(Guid filesetId, string sessionId, CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<bool>>(_httpClient, BaseUrl, HttpMethod.Post,
            $"api/upload/partial/complete?filesetId={filesetId}&sessionId={Uri.EscapeDataString(sessionId ?? string.Empty)}", null, cancellationToken);

    public virtual Task<ApiResponse<ICollection<MaintenanceEvent>>> ApiUploadMaintenanceAsync(CancellationToken cancellationToken = default)
        => ProxyTransport.SendAsync<ApiResponse<ICollection<MaintenanceEvent>>>(_httpClient, BaseUrl, HttpMethod.Get, "api/upload/maintenance", null, cancellationToken);
}

/// <summary>
/// Sends one request of a proxy and reads its JSON answer. An error status throws
/// <see cref="ApiException{TResult}"/> with the problem the server sent, or <see cref="ApiException"/>
/// when it sent none. The request goes through the client's handlers as it is, so the
/// Authorization header that the app's pipeline adds is kept.
/// </summary>
internal static class ProxyTransport
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<T> SendAsync<T>(HttpClient client, string? baseUrl, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request_ = new HttpRequestMessage(method, BuildUrl(baseUrl, path)) { Content = content };
        request_.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
        // A RequestTimeoutScope around the call hands its timeouts and retry rule to the request,
        // where the interactive resilience handler reads them.
        if (RequestTimeoutScope.Current is { } scope_)
        {
            request_.Options.Set(ResilienceKeys.AttemptTimeout, scope_.AttemptTimeout);
            request_.Options.Set(ResilienceKeys.TotalTimeout, scope_.TotalRequestTimeout);
            request_.Options.Set(ResilienceKeys.DisableRetry, scope_.DisableRetry);
        }
        using var response_ = await client.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var status_ = (int)response_.StatusCode;
        var text_ = response_.Content == null ? string.Empty : await response_.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var headers_ = new Dictionary<string, IEnumerable<string>>();
        foreach (var item_ in response_.Headers.Concat(response_.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
            headers_[item_.Key] = item_.Value;

        if (status_ is >= 200 and < 300)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(text_, JsonOptions)
                    ?? throw new ApiException("Response was null which was not expected.", status_, text_, headers_, null);
            }
            catch (JsonException exception)
            {
                throw new ApiException("Could not deserialize the response body string as " + typeof(T).FullName + ".", status_, text_, headers_, exception);
            }
        }

        ProblemDetails? problem_ = null;
        try
        {
            problem_ = string.IsNullOrWhiteSpace(text_) ? null : JsonSerializer.Deserialize<ProblemDetails>(text_, JsonOptions);
        }
        catch (JsonException)
        {
        }

        var message_ = problem_?.Detail ?? problem_?.Title ?? "The HTTP status code of the response was not expected (" + status_ + ").";
        if (problem_ != null)
            throw new ApiException<ProblemDetails>(message_, status_, text_, headers_, problem_, null);
        throw new ApiException(message_, status_, text_, headers_, null);
    }

    private static string BuildUrl(string? baseUrl, string path)
    {
        if (string.IsNullOrEmpty(baseUrl))
            return path;
        return baseUrl.EndsWith('/') ? baseUrl + path : baseUrl + "/" + path;
    }
}

[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class FileParameter
{
    public FileParameter(Stream data, string fileName, string contentType)
    {
        Data = data;
        FileName = fileName;
        ContentType = contentType;
    }

    public Stream Data { get; private set; }

    public string FileName { get; private set; }

    public string ContentType { get; private set; }
}

[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class ApiException : Exception, IApiException
{
    public int StatusCode { get; private set; }

    public string Response { get; private set; }

    public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; private set; }

    public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception? innerException)
        : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + ((response == null) ? "(null)" : response.Substring(0, response.Length >= 512 ? 512 : response.Length)), innerException)
    {
        StatusCode = statusCode;
        Response = response;
        Headers = headers;
    }

    public override string ToString()
    {
        return string.Format("HTTP Response: \n\n{0}\n\n{1}", Response, base.ToString());
    }
}

[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public partial class ApiException<TResult> : ApiException, IApiException<TResult>
{
    public TResult Result { get; private set; }

    public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, Exception? innerException)
        : base(message, statusCode, response, headers, innerException)
    {
        Result = result;
    }
}

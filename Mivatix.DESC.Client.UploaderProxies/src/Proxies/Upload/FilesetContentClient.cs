/*
 * Wraps the fileset content routes under api/filesets/{id}, plus the alias settings route, as
 * typed calls. Every call goes through ProxyTransport.SendAsync with the shared HttpClient and
 * BaseUrl, so an error status surfaces as ApiException and a surrounding RequestTimeoutScope sets
 * the request's timeouts. Request bodies are written with the same web JSON options used to read
 * answers. Most calls return the parsed body unchecked. The alias read, the storage check and the
 * chunk upload instead turn a refusal in the body into FilesetServiceException. The chunk,
 * complete and abort calls address a transfer by the id in their route.
 */
using System.Net.Http.Json;

namespace Mivatix.DESC.Client.Proxies.Upload;

/// <summary>
/// Client of the fileset content API: browsing a fileset's folders, its impact state, and adding,
/// replacing and deleting its contents in batches. An error status throws the API exception; a
/// refusal the person must read throws <see cref="FilesetServiceException"/>; every other answer is
/// handed to the caller with its status.
/// </summary>
public sealed class FilesetContentClient
{
    private readonly HttpClient _httpClient;

    public FilesetContentClient(HttpClient httpClient)
    {
        // A null client fails here at construction rather than on the first request.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>The server's address; requests go to paths below it.</summary>
    public string? BaseUrl { get; set; }

    public async Task<AliasSettings> GetAliasSettingsAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync<ApiResponse<AliasSettings>>(HttpMethod.Get, "api/upload/alias-settings", null, cancellationToken);
        // Both the success flag and a non-null Data are required. Otherwise the server's error
        // message is thrown, or a fixed text when the server sent none.
        return response.Success && response.Data is not null
            ? response.Data
            : throw new FilesetServiceException(response.Error?.Message ?? "The alias settings could not be read.");
    }

    public Task<FilesetManagementState> GetStateAsync(Guid filesetId, CancellationToken cancellationToken)
        => SendAsync<FilesetManagementState>(HttpMethod.Get, $"{Root(filesetId)}/state", null, cancellationToken);

    /// <summary>
    /// A null path is sent as empty. The continuation is appended only when it has a value; for
    /// example, path "a b" with continuation 40 gives entries?path=a%20b&amp;continuation=40.
    /// </summary>
    public Task<FilesetEntriesPage> GetEntriesAsync(Guid filesetId, string path, int? continuation = null, CancellationToken cancellationToken = default)
        => SendAsync<FilesetEntriesPage>(HttpMethod.Get,
            $"{Root(filesetId)}/entries?path={Uri.EscapeDataString(path ?? string.Empty)}{(continuation is { } c ? "&continuation=" + c : string.Empty)}",
            null, cancellationToken);

    /// <summary>Throws <see cref="FilesetServiceException"/> when the bytes would not fit the fileset's limit.</summary>
    public async Task EnsureStorageAsync(Guid filesetId, long bytes, CancellationToken cancellationToken)
    {
        // Any status other than Ok counts as a refusal, not only a lack of space.
        var result = await SendAsync<FilesetOperationResult>(HttpMethod.Post, $"{Root(filesetId)}/storage?bytes={bytes}", null, cancellationToken);
        if (result.Status != FilesetOperationStatus.Ok)
            throw new FilesetServiceException(result.Message ?? "There is not enough storage for this change.");
    }

    /// <summary>
    /// Unlike GetEntriesAsync, the path is not defaulted, so a null path makes Uri.EscapeDataString
    /// throw before any request is sent. The result goes to the caller unchecked.
    /// </summary>
    public Task<FilesetOperationResult> CreateFolderAsync(Guid filesetId, string path, CancellationToken cancellationToken)
        => SendAsync<FilesetOperationResult>(HttpMethod.Post, $"{Root(filesetId)}/folders?path={Uri.EscapeDataString(path)}", null, cancellationToken);

    /// <summary>
    /// The await lets the deserialized List be returned as IReadOnlyList. The batch id and
    /// acknowledgement travel in the JSON body, not in the route.
    /// </summary>
    public async Task<IReadOnlyList<DeleteEntryResult>> DeleteEntriesAsync(Guid filesetId, Guid batchId, ChangeAcknowledgement? acknowledgement, IReadOnlyList<DeleteEntryItem> items, CancellationToken cancellationToken)
        => await SendAsync<List<DeleteEntryResult>>(HttpMethod.Post, $"{Root(filesetId)}/entries/delete",
            Json(new DeleteEntriesRequest { BatchID = batchId, Acknowledgement = acknowledgement, Items = items }), cancellationToken);

    public Task<AcknowledgementResult> AcknowledgeImpactAsync(Guid filesetId, Guid batchId, ChangeAcknowledgement acknowledgement, CancellationToken cancellationToken)
        => SendAsync<AcknowledgementResult>(HttpMethod.Post, $"{Root(filesetId)}/batches/{batchId}/acknowledgement", Json(acknowledgement), cancellationToken);

    public Task CompleteBatchAsync(Guid filesetId, Guid batchId, CompleteBatchRequest request, CancellationToken cancellationToken)
        => SendAsync<FilesetOperationResult>(HttpMethod.Post, $"{Root(filesetId)}/batches/{batchId}/complete", Json(request), cancellationToken);

    public Task<TransferState> StartTransferAsync(Guid filesetId, StartTransferRequest request, CancellationToken cancellationToken)
        => SendAsync<TransferState>(HttpMethod.Post, $"{Root(filesetId)}/transfers", Json(request), cancellationToken);

    /// <summary>Sends part <paramref name="index"/> of a transfer; a refused part throws <see cref="FilesetServiceException"/>.</summary>
    public async Task SendChunkAsync(Guid filesetId, Guid transferId, int index, Stream chunk, int length, CancellationToken cancellationToken)
    {
        // The chunk stream is wrapped, not copied. ProxyTransport disposes the request and with it
        // this content, which closes the caller's stream once the call ends.
        var content = new StreamContent(chunk);
        // The length is set explicitly so the request carries a fixed Content-Length instead of
        // relying on the stream to report one.
        content.Headers.ContentLength = length;
        var result = await SendAsync<FilesetOperationResult>(HttpMethod.Put, $"{Root(filesetId)}/transfers/{transferId}/chunks/{index}", content, cancellationToken);
        if (result.Status != FilesetOperationStatus.Ok)
            throw new FilesetServiceException(result.Message ?? $"Part {index} was refused.");
    }

    public Task<TransferState> CompleteTransferAsync(Guid filesetId, Guid transferId, CancellationToken cancellationToken)
        => SendAsync<TransferState>(HttpMethod.Post, $"{Root(filesetId)}/transfers/{transferId}/complete", null, cancellationToken);

    public Task AbortTransferAsync(Guid filesetId, Guid transferId, CancellationToken cancellationToken)
        => SendAsync<FilesetOperationResult>(HttpMethod.Delete, $"{Root(filesetId)}/transfers/{transferId}", null, cancellationToken);

    /// <summary>
    /// Every content route hangs off this prefix, with the Guid in its default hyphenated form.
    /// </summary>
    private static string Root(Guid filesetId) => $"api/filesets/{filesetId}";

    /// <summary>
    /// Uses the transport's web options, so request bodies get the same camelCase names that
    /// answers are read with.
    /// </summary>
    private static JsonContent Json<T>(T value) => JsonContent.Create(value, options: ProxyTransport.JsonOptions);

    private Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        => ProxyTransport.SendAsync<T>(_httpClient, BaseUrl, method, path, content, cancellationToken);
}

using Mivatix.DESC.Client.Proxies.Upload;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client.Services;

/// <summary>
/// Groups the operations of a single upload or removal into one change.
/// </summary>
/// <remarks>
/// The identifier is sent with every operation. Once the web application's
/// acknowledgement has been refused, the change is declined and every later
/// operation of the same batch that needs it is skipped.
/// </remarks>
public sealed class ChangeBatch
{
    private readonly FilesetContentClient _client;
    private readonly Guid _filesetId;
    private readonly Func<Guid, Task<ChangeAcknowledgement?>> _acknowledge;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _declined;
    private int _filesAdded;
    private int _filesReplaced;
    private int _foldersCreated;
    private int _itemsDeleted;
    private int _operationsFailed;

    /// <summary>The identifier sent with every operation of the batch.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public ChangeBatch(
        FilesetContentClient client,
        Guid filesetId,
        Func<Guid, Task<ChangeAcknowledgement?>> acknowledge,
        ILogger logger)
    {
        _client = client;
        _filesetId = filesetId;
        _acknowledge = acknowledge;
        _logger = logger;
    }

    /// <summary>
    /// The acknowledgement agreed for the change, or null when none is required
    /// or none has been obtained yet.
    /// </summary>
    public ChangeAcknowledgement? Acknowledgement { get; private set; }

    /// <summary>Records an operation that produced a file.</summary>
    public void RecordFileAdded() => Interlocked.Increment(ref _filesAdded);

    /// <summary>Records an operation that replaced a file at an existing path.</summary>
    public void RecordFileReplaced() => Interlocked.Increment(ref _filesReplaced);

    /// <summary>Records an operation that created a folder.</summary>
    public void RecordFolderCreated() => Interlocked.Increment(ref _foldersCreated);

    /// <summary>Records an operation that removed a file or folder.</summary>
    public void RecordItemDeleted() => Interlocked.Increment(ref _itemsDeleted);

    /// <summary>Records an operation that could not be completed.</summary>
    public void RecordFailure() => Interlocked.Increment(ref _operationsFailed);

    /// <summary>
    /// Confirms the consequences of the change and obtains the acknowledgement,
    /// unless it has already been obtained or declined for this batch.
    /// </summary>
    /// <returns>
    /// True when the batch is known to the web application and may be used;
    /// false when the consequences were not confirmed.
    /// </returns>
    public async Task<bool> AcknowledgeAsync(ChangeAcknowledgement? refused, CancellationToken ct)
    {
        // The gate is held across the acknowledge callback, so files refused at the same moment
        // ask only once and the others wait for that answer.
        await _gate.WaitAsync(ct);
        try
        {
            // Declining is final for the batch: later callers get false without being asked again.
            if (_declined) return false;
            // The caller passes the acknowledgement it sent with the refused operation. If another
            // operation has since obtained a different one, the caller retries with it instead of
            // asking again. Null passed while none is held means none was obtained yet.
            if (!ReferenceEquals(Acknowledgement, refused)) return true;

            ChangeAcknowledgement? acknowledgement = await _acknowledge(Id);
            if (acknowledgement is null)
            {
                // A null result from the callback counts as not confirmed.
                _declined = true;
                return false;
            }
            Acknowledgement = acknowledgement;
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends the summary of the change to the web application, unless nothing was
    /// recorded. Failure is only logged.
    /// </summary>
    public async Task CompleteAsync()
    {
        // A batch in which nothing was recorded sends no summary.
        if (_filesAdded + _filesReplaced + _foldersCreated + _itemsDeleted + _operationsFailed == 0)
        {
            return;
        }

        try
        {
            // Not tied to any cancellation token, so a cancelled upload still reports what it did.
            await _client.CompleteBatchAsync(_filesetId, Id, new CompleteBatchRequest
            {
                FilesAdded = _filesAdded,
                FilesReplaced = _filesReplaced,
                FoldersCreated = _foldersCreated,
                ItemsDeleted = _itemsDeleted,
                OperationsFailed = _operationsFailed
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not send the summary for batch {BatchId}.", Id);
        }
    }
}

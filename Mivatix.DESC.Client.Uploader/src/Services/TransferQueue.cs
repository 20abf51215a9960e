using System.Security.Cryptography;
using Mivatix.DESC.Client.Proxies.Upload;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client.Services;

/// <summary>
/// Moves each file of a batch to the web application. Up to three files are being
/// sent at a time, each file sequentially in chunks of the size the web application
/// chooses.
/// </summary>
/// <remarks>
/// A transfer that is interrupted by cancellation or a failure is aborted at the web application.
/// </remarks>
public sealed class TransferQueue
{
    /// <summary>
    /// Files being sent to the web application at the same time.
    /// </summary>
    private const int Concurrency = 3;

    /// <summary>How many times a single part is attempted before its failure is passed on.</summary>
    private const int ChunkAttempts = 3;

    private readonly FilesetContentClient _client;
    private readonly ILogger _logger;

    /// <summary>The answer that applies to every following file once chosen.</summary>
    private ConflictDecision? _conflictDecisionForAll;

    /// <summary>Ensures that at most one conflict is open on screen, and the rule chosen for all is still read when the next conflict is asked about.</summary>
    private readonly SemaphoreSlim _conflictGate = new(1, 1);

    /// <param name="client">The client for the upload resource of the content service.</param>
    /// <param name="loggerFactory">Used to create the queue's own logger.</param>
    public TransferQueue(FilesetContentClient client, ILoggerFactory loggerFactory)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory)))
            .CreateLogger(GetType());
    }

    /// <summary>
    /// Sends every item of the batch. Each item records where it ended up.
    /// </summary>
    /// <param name="filesetId">The fileset whose content is extended.</param>
    /// <param name="items">The files to send, with the path each is to take on the site.</param>
    /// <param name="batch">
    /// The change the files belong to. Its acknowledgement, once obtained, is attached
    /// to every following transfer.
    /// </param>
    /// <param name="resolveConflict">Called when the file already exists at the destination.</param>
    /// <param name="reportProgress">Called after each chunk so the view can refresh.</param>
    /// <param name="ct">Cancels the whole batch.</param>
    public async Task RunAsync(
        Guid filesetId,
        IReadOnlyList<TransferItem> items,
        ChangeBatch batch,
        Func<TransferItem, Task<ConflictDecision>> resolveConflict,
        Action reportProgress,
        CancellationToken ct)
    {
        // Reset per run, so an answer chosen for all in an earlier run does not carry over.
        _conflictDecisionForAll = null;

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Concurrency,
            CancellationToken = ct
        };

        // On the first exception thrown by an item, no further items are started, the running ones
        // see itemCt cancelled, and the exception is rethrown here.
        await Parallel.ForEachAsync(items, parallelOptions, async (item, itemCt) =>
        {
            await SendAsync(filesetId, item, batch, resolveConflict, reportProgress, itemCt);
            reportProgress();
        });
    }

    private async Task SendAsync(
        Guid filesetId,
        TransferItem item,
        ChangeBatch batch,
        Func<TransferItem, Task<ConflictDecision>> resolveConflict,
        Action reportProgress,
        CancellationToken ct)
    {
        item.State = TransferItemState.Preparing;
        reportProgress();

        // Hashed once: the conflict question and a retried transfer must be answered
        // for the file that is actually being sent.
        string sha256 = await ComputeHashAsync(item.LocalPath, ct);

        // Attempted again when a conflict is resolved by replacing the file, or when
        // the change has been acknowledged.
        while (true)
        {
            // Each pass starts a new transfer, so progress restarts at zero.
            item.BytesSent = 0;
            // Captured before the request, so AcknowledgeAsync can tell whether another file has
            // already obtained a newer acknowledgement.
            ChangeAcknowledgement? acknowledgement = batch.Acknowledgement;

            TransferState started = await _client.StartTransferAsync(filesetId, new StartTransferRequest
            {
                BatchID = batch.Id,
                Acknowledgement = acknowledgement,
                Path = item.RemotePath,
                Size = item.Size,
                Sha256 = sha256,
                ExpectedModifiedUtc = item.ExpectedModifiedUtc
            }, ct);

            switch (started.Status)
            {
                case FilesetOperationStatus.Conflict:
                    if (await ShouldReplaceAsync(item, resolveConflict, ct))
                    {
                        // The next start carries the modification time reported for the existing
                        // file.
                        item.ExpectedModifiedUtc = started.ExistingModifiedUtc;
                        continue;
                    }
                    item.State = TransferItemState.Skipped;
                    return;

                case FilesetOperationStatus.AcknowledgementRequired:
                    if (await batch.AcknowledgeAsync(acknowledgement, ct)) continue;
                    item.State = TransferItemState.Skipped;
                    item.Message = "Not confirmed.";
                    return;

                // Accepted is the only status that leaves the switch and continues to the
                // transfer.
                case not FilesetOperationStatus.Accepted:
                    item.State = TransferItemState.Failed;
                    item.Message = started.Message ?? started.Status.ToString();
                    batch.RecordFailure();
                    return;
            }

            // Assumed present for an accepted start; Value throws InvalidOperationException when
            // it is not.
            var transferId = started.TransferID!.Value;
            try
            {
                item.State = TransferItemState.Sending;
                reportProgress();

                await SendChunksAsync(filesetId, transferId, item, started.ChunkSize, started.ChunkCount, reportProgress, ct);

                item.State = TransferItemState.Saving;
                reportProgress();

                var completed = await _client.CompleteTransferAsync(filesetId, transferId, ct);
                switch (completed.Status)
                {
                    case FilesetOperationStatus.Accepted:
                        item.State = TransferItemState.Done;
                        item.BytesSent = item.Size;
                        if (item.ExpectedModifiedUtc is null)
                        {
                            batch.RecordFileAdded();
                        }
                        else
                        {
                            batch.RecordFileReplaced();
                        }
                        return;
                    case FilesetOperationStatus.AcknowledgementRequired:
                        // The unfinished transfer is dropped before a new one is started with the
                        // acknowledgement.
                        await AbortQuietlyAsync(filesetId, transferId);
                        if (await batch.AcknowledgeAsync(acknowledgement, ct)) continue;
                        item.State = TransferItemState.Skipped;
                        item.Message = "Not confirmed.";
                        return;
                    default:
                        item.State = TransferItemState.Failed;
                        item.Message = completed.Message ?? completed.Status.ToString();
                        batch.RecordFailure();
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts the transfer at the web application before it is passed on.
                await AbortQuietlyAsync(filesetId, transferId);
                throw;
            }
            catch (Exception ex)
            {
                // So does a part that failed every attempt, or a local file that could not be
                // read; the file is marked failed first.
                await AbortQuietlyAsync(filesetId, transferId);
                item.State = TransferItemState.Failed;
                item.Message = ex.Message;
                batch.RecordFailure();
                throw;
            }
        }
    }

    /// <summary>
    /// Sends the file one part at a time, in the sizes the web application chose.
    /// </summary>
    /// <param name="chunkSize">The part size the web application chose for the transfer.</param>
    /// <param name="chunkCount">The number of parts, derived from the same size.</param>
    /// <param name="reportProgress">Called after each sent part.</param>
    private async Task SendChunksAsync(
        Guid filesetId,
        Guid transferId,
        TransferItem item,
        int chunkSize,
        int chunkCount,
        Action reportProgress,
        CancellationToken ct)
    {
        // The buffer is the smaller of the part size and the file size, at least one byte. A 5 MiB
        // part size and a 1,200-byte file give 1,200 bytes; an empty file gives one byte. The
        // result fits an int because it never exceeds chunkSize.
        byte[] buffer = new byte[Math.Min(chunkSize, Math.Max(item.Size, 1))];

        await using var source = new FileStream(item.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // The number of parts comes from the web application, not from reaching the end of the
        // file.
        for (int chunk = 0; chunk < chunkCount; chunk++)
        {
            // The buffer is filled unless the file ends, so only the last part is shorter. A 12 MB
            // file in 5 MB parts sends 5, 5 and 2 MB.
            int length = await source.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);

            await SendChunkWithRetryAsync(filesetId, transferId, chunk, buffer, length, ct);

            item.BytesSent += length;
            reportProgress();
        }
    }

    private async Task SendChunkWithRetryAsync(
        Guid filesetId,
        Guid transferId,
        int index,
        byte[] buffer,
        int length,
        CancellationToken ct)
    {
        // Three attempts wait 1 and then 2 seconds between them; the third failure is passed on.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Built per attempt: a single-use stream cannot be replayed.
                using var chunk = new MemoryStream(buffer, 0, length);
                await _client.SendChunkAsync(filesetId, transferId, index, chunk, length, ct);
                return;
            }
            catch (Exception ex) when (attempt < ChunkAttempts && !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Part {Chunk} of transfer {TransferId} failed; retrying.", index, transferId);
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
        }
    }

    /// <summary>
    /// Returns whether the destination must be replaced. Conflicts are asked about one
    /// at a time; an answer chosen for all is kept for the rest.
    /// </summary>
    private async Task<bool> ShouldReplaceAsync(
        TransferItem item,
        Func<TransferItem, Task<ConflictDecision>> resolveConflict,
        CancellationToken ct)
    {
        await _conflictGate.WaitAsync(ct);
        try
        {
            // The gate is held while the user answers, so an answer for all is stored before the
            // next waiting conflict reads it.
            ConflictDecision decision = _conflictDecisionForAll
                ?? await resolveConflict(item);

            if (decision is ConflictDecision.ReplaceAll or ConflictDecision.SkipAll)
            {
                _conflictDecisionForAll = decision;
            }

            // Replace and Skip apply to this file only.
            return decision is ConflictDecision.Replace or ConflictDecision.ReplaceAll;
        }
        finally
        {
            _conflictGate.Release();
        }
    }

    private async Task AbortQuietlyAsync(Guid filesetId, Guid transferId)
    {
        try
        {
            // Not tied to the batch token, so the abort is still sent after cancellation. A
            // failure is only logged.
            await _client.AbortTransferAsync(filesetId, transferId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not abort transfer {TransferId}.", transferId);
        }
    }

    private static async Task<string> ComputeHashAsync(string path, CancellationToken ct)
    {
        // A 1 MiB buffer with a sequential-scan hint, since the file is read once from start to
        // end.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        // Uppercase hexadecimal, 64 characters.
        return Convert.ToHexString(hash);
    }
}

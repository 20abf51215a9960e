// Stands in for the DESC server's fileset content API (not rebuilt): a small working stand-in that
// browses and changes the real folder behind each fileset, asks for an acknowledgement of the
// impact where the fileset's tier needs one, and takes files in chunked transfers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Mivatix.DESC.Client.Proxies.Upload;
using static Mivatix.DESC.Client.Proxies.Upload.FilesetOperationStatus;

namespace DescServer;

public static class FilesetApi
{
    private sealed record Transfer(Guid Id, Guid FilesetID, Guid BatchID, string Path, string Target, string Partial, long Size, string Sha256, int ChunkSize, int ChunkCount);

    public static void Map(RouteGroupBuilder api, Store store)
    {
        var acknowledged = new ConcurrentDictionary<Guid, string>(); // batch id -> impact hash it was acknowledged for
        var transfers = new ConcurrentDictionary<Guid, Transfer>();
        var transferFolder = Directory.CreateDirectory(Path.Combine(store.Root, "transfers")).FullName;

        // Every route answers 404 for a fileset that filesets.json does not hold.
        api.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var fileset = Guid.TryParse(http.Request.RouteValues["filesetId"]?.ToString(), out var id) ? store.Find(id) : null;
            if (fileset is null)
                return Results.Problem(statusCode: 404, detail: $"There is no fileset {http.Request.RouteValues["filesetId"]}.");
            http.Items["fileset"] = fileset;
            http.Items["root"] = store.FolderOf(fileset);
            return await next(context);
        });
        static FilesetRecord Fileset(HttpContext c) => (FilesetRecord)c.Items["fileset"]!;
        static string Root(HttpContext c) => (string)c.Items["root"]!;
        bool Acked(Guid batchId, string hash) => acknowledged.TryGetValue(batchId, out var h) && h.Equals(hash, StringComparison.OrdinalIgnoreCase);

        api.MapGet("/state", (HttpContext c) => State(Fileset(c), Root(c)));

        api.MapGet("/entries", (HttpContext c, string? path, int? continuation) =>
        {
            var folder = Resolve(Root(c), path);
            if (folder is null)
                return Results.Problem(statusCode: 400, detail: $"'{path}' is not a path inside {Fileset(c).Id}.");
            if (!Directory.Exists(folder))
                return Results.Problem(statusCode: 404, detail: $"There is no folder '{path}' in {Fileset(c).Id}.");
            var info = new DirectoryInfo(folder);
            var all = info.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Cast<FileSystemInfo>()
                .Concat(info.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            int start = Math.Max(0, continuation ?? 0), size = Math.Max(1, store.Settings.PageSize);
            return Results.Json(new FilesetEntriesPage
            {
                Entries = all.Skip(start).Take(size).Select(i => new FilesetEntry
                {
                    Name = i.Name,
                    Path = Path.GetRelativePath(Root(c), i.FullName).Replace('\\', '/'),
                    IsDirectory = i is DirectoryInfo,
                    Size = (i as FileInfo)?.Length ?? 0,
                    ModifiedUtc = Modified(i.FullName),
                }).ToList(),
                Continuation = start + size < all.Count ? start + size : null,
            });
        });

        api.MapPost("/storage", (HttpContext c, long bytes) =>
        {
            var fileset = Fileset(c);
            var used = DirectorySize(Root(c));
            return used + bytes > fileset.StorageLimit
                ? Result(Refused, $"{Store.Size(bytes)} more does not fit in {fileset.Id}: its limit is {Store.Size(fileset.StorageLimit)} and {Store.Size(used)} is in use.")
                : Result(Ok);
        });

        api.MapPost("/folders", (HttpContext c, string? path) =>
        {
            var folder = Resolve(Root(c), path);
            if (folder is null || folder == Root(c) || File.Exists(folder))
                return Result(Refused, $"A folder cannot be made at '{path}' in {Fileset(c).Id}.");
            Directory.CreateDirectory(folder);
            return Result(Ok);
        });

        api.MapPost("/batches/{batchId:guid}/acknowledgement", (HttpContext c, Guid batchId, ChangeAcknowledgement acknowledgement) =>
        {
            var fileset = Fileset(c);
            if (fileset.ImpactTier == FilesetImpactTier.Open)
                return new AcknowledgementResult { Status = Ok };
            // Only a stale acknowledgement needs the whole state, whose size walks the folder.
            var hash = ImpactHash(fileset);
            if (!hash.Equals(acknowledgement.ImpactHash, StringComparison.OrdinalIgnoreCase))
                return new AcknowledgementResult { Status = StaleState, CurrentState = State(fileset, Root(c)), Message = "What this change affects has changed since it was shown. Please read it again." };
            if ((acknowledgement.Reason ?? "").Trim().Length < 10)
                return new AcknowledgementResult { Status = Refused, Message = "Please give a reason of at least 10 characters." };
            if (fileset.ImpactTier == FilesetImpactTier.ActiveOpen
                && !string.Equals((acknowledgement.ConfirmationText ?? "").Trim(), fileset.Id, StringComparison.OrdinalIgnoreCase))
                return new AcknowledgementResult { Status = Refused, Message = $"Type {fileset.Id} to confirm." };
            acknowledged[batchId] = hash;
            store.Log($"Batch {batchId} on {fileset.Id} acknowledged: {acknowledgement.Reason!.Trim()}");
            return new AcknowledgementResult { Status = Ok };
        });

        api.MapPost("/entries/delete", (HttpContext c, DeleteEntriesRequest request) =>
        {
            var fileset = Fileset(c);
            var hash = ImpactHash(fileset);
            var ack = request.Acknowledgement;
            FilesetOperationStatus? gate = fileset.ImpactTier == FilesetImpactTier.Open ? null
                : ack is null ? AcknowledgementRequired
                : !ack.ImpactHash.Equals(hash, StringComparison.OrdinalIgnoreCase) ? StaleState
                : !Acked(request.BatchID, hash) ? AcknowledgementRequired
                : null;
            return request.Items.Select(item => gate is { } status
                ? new DeleteEntryResult { Path = item.Path, Status = status, Message = status == StaleState ? "What this change affects has changed; please confirm again." : "This change must be confirmed first." }
                : Delete(Root(c), item)).ToList();
        });

        api.MapPost("/transfers", (HttpContext c, StartTransferRequest request) =>
        {
            var fileset = Fileset(c);
            var target = Resolve(Root(c), request.Path);
            if (target is null || target == Root(c) || Directory.Exists(target) || request.Size < 0)
                return new TransferState { Status = Refused, Message = $"A file cannot be written at '{request.Path}' in {fileset.Id}." };
            if (File.Exists(target) && request.ExpectedModifiedUtc != Modified(target))
                return new TransferState { Status = Conflict, ExistingModifiedUtc = Modified(target), Message = $"'{request.Path}' already exists." };
            if (fileset.ImpactTier != FilesetImpactTier.Open && (request.Acknowledgement is null || !Acked(request.BatchID, ImpactHash(fileset))))
                return new TransferState { Status = AcknowledgementRequired, Message = "This change must be confirmed first." };
            var chunkSize = Math.Max(1, store.Settings.ChunkSize);
            var chunkCount = (int)Math.Max(1, (request.Size + chunkSize - 1) / chunkSize);
            var id = Guid.NewGuid();
            var transfer = new Transfer(id, fileset.FilesetID, request.BatchID, request.Path, target, Path.Combine(transferFolder, id + ".part"),
                request.Size, request.Sha256 ?? "", chunkSize, chunkCount);
            File.Create(transfer.Partial).Dispose();
            transfers[id] = transfer;
            return new TransferState { Status = Accepted, TransferID = id, ChunkSize = chunkSize, ChunkCount = chunkCount };
        });

        api.MapPut("/transfers/{transferId:guid}/chunks/{index:int}", async (HttpContext c, Guid transferId, int index) =>
        {
            if (!transfers.TryGetValue(transferId, out var transfer) || transfer.FilesetID != Fileset(c).FilesetID)
                return Results.Problem(statusCode: 404, detail: $"There is no transfer {transferId}.");
            if (index < 0 || index >= transfer.ChunkCount)
                return Results.Json(Result(Refused, $"Part {index} is outside the {transfer.ChunkCount} parts of the transfer."));
            await using (var partial = new FileStream(transfer.Partial, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                partial.Position = (long)index * transfer.ChunkSize;
                await c.Request.Body.CopyToAsync(partial);
            }
            return Results.Json(Result(Ok));
        });

        api.MapPost("/transfers/{transferId:guid}/complete", async (HttpContext c, Guid transferId) =>
        {
            var fileset = Fileset(c);
            if (!transfers.TryGetValue(transferId, out var transfer) || transfer.FilesetID != fileset.FilesetID)
                return Results.Problem(statusCode: 404, detail: $"There is no transfer {transferId}.");
            var written = new FileInfo(transfer.Partial).Length;
            if (written != transfer.Size)
                return Results.Json(new TransferState { Status = Refused, Message = $"{written} of the {transfer.Size} bytes of '{transfer.Path}' arrived." });
            string sha256;
            await using (var partial = File.OpenRead(transfer.Partial))
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(partial));
            if (!sha256.Equals(transfer.Sha256, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new TransferState { Status = Refused, Message = $"'{transfer.Path}' arrived damaged: its SHA-256 does not match." });
            if (fileset.ImpactTier != FilesetImpactTier.Open && !Acked(transfer.BatchID, ImpactHash(fileset)))
                return Results.Json(new TransferState { Status = AcknowledgementRequired, Message = "This change must be confirmed again." });
            if (Directory.Exists(transfer.Target))
                return Results.Json(new TransferState { Status = Refused, Message = $"A folder is at '{transfer.Path}'." });
            Directory.CreateDirectory(Path.GetDirectoryName(transfer.Target)!);
            File.Move(transfer.Partial, transfer.Target, overwrite: true);
            transfers.TryRemove(transferId, out _);
            store.Log($"Transfer {transferId} into {fileset.Id}: '{transfer.Path}', {transfer.Size} bytes");
            return Results.Json(new TransferState { Status = Accepted, TransferID = transferId });
        });

        api.MapDelete("/transfers/{transferId:guid}", (Guid transferId) =>
        {
            if (transfers.TryRemove(transferId, out var transfer))
                File.Delete(transfer.Partial);
            return Result(Ok);
        });

        api.MapPost("/batches/{batchId:guid}/complete", (HttpContext c, Guid batchId, CompleteBatchRequest r) =>
        {
            store.Log($"Batch {batchId} on {Fileset(c).Id}: {r.FilesAdded} added, {r.FilesReplaced} replaced, {r.FoldersCreated} folders created, {r.ItemsDeleted} deleted, {r.OperationsFailed} failed");
            return Result(Ok);
        });
    }

    private static FilesetOperationResult Result(FilesetOperationStatus status, string? message = null) => new() { Status = status, Message = message };

    private static FilesetManagementState State(FilesetRecord fileset, string root) => new()
    {
        ImpactTier = fileset.ImpactTier,
        AffectedRequests = fileset.AffectedRequests ?? [],
        DirectorySize = DirectorySize(root),
        ImpactHash = ImpactHash(fileset),
    };

    /// <summary>SHA-256 of what a change affects: the tier and the affected requests, not the size.</summary>
    private static string ImpactHash(FilesetRecord fileset)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { fileset.ImpactTier, fileset.AffectedRequests }, Store.Json)));

    private static long DirectorySize(string root) => new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    private static DateTimeOffset Modified(string path) => new(File.GetLastWriteTimeUtc(path));

    /// <summary>The full path of a '/'-separated path relative to the root; null when it would leave the root.</summary>
    private static string? Resolve(string root, string? path)
    {
        path = (path ?? "").Replace('\\', '/');
        if (path.StartsWith('/') || Path.IsPathRooted(path) || path.Split('/').Contains(".."))
            return null;
        var full = Path.GetFullPath(Path.Combine(root, path)).TrimEnd('/');
        return full == root || full.StartsWith(root + "/") ? full : null;
    }

    private static DeleteEntryResult Delete(string root, DeleteEntryItem item)
    {
        DeleteEntryResult Answer(FilesetOperationStatus status, string? message = null) => new() { Path = item.Path, Status = status, Message = message };
        var target = Resolve(root, item.Path);
        if (target is null || target == root)
            return Answer(Refused, $"'{item.Path}' cannot be deleted.");
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
            return Answer(Ok);
        }
        if (!File.Exists(target))
            return Answer(Refused, $"'{item.Path}' is not there any more.");
        if (item.ExpectedModifiedUtc is { } expected && expected != Modified(target))
            return Answer(Conflict, $"'{item.Path}' has changed since it was listed.");
        File.Delete(target);
        return Answer(Ok);
    }
}

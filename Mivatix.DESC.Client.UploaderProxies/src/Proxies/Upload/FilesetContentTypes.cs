using System.Text.Json.Serialization;

namespace Mivatix.DESC.Client.Proxies.Upload;

/// <summary>How far a change to the fileset reaches: free to change, approved for requests, or in use by one.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<FilesetImpactTier>))]
public enum FilesetImpactTier
{
    Open,
    ExtendedOpen,
    ActiveOpen,
}

/// <summary>The server's answer to one operation of the fileset content API.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<FilesetOperationStatus>))]
public enum FilesetOperationStatus
{
    Ok,
    Accepted,
    Conflict,
    Locked,
    StaleState,
    AcknowledgementRequired,
    Refused,
}

/// <summary>What a change to the fileset would affect, and the hash an acknowledgement must name.</summary>
public sealed class FilesetManagementState
{
    public FilesetImpactTier ImpactTier { get; set; }
    public IReadOnlyList<FilesetAffectedRequest> AffectedRequests { get; set; } = [];
    public long DirectorySize { get; set; }
    public string ImpactHash { get; set; } = string.Empty;
}

public sealed class FilesetAffectedRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Status { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public int ActiveTeamMembers { get; set; }
    public bool WithinDates { get; set; }
}

/// <summary>The person's confirmation of a change's impact, for the state named by its hash.</summary>
public sealed class ChangeAcknowledgement
{
    public string Reason { get; set; } = string.Empty;
    public string ImpactHash { get; set; } = string.Empty;
    public string ConfirmationText { get; set; } = string.Empty;
}

public sealed class AcknowledgementResult
{
    public FilesetOperationStatus Status { get; set; }
    public string? Message { get; set; }
    /// <summary>The state the server now holds, sent with <see cref="FilesetOperationStatus.StaleState"/>.</summary>
    public FilesetManagementState? CurrentState { get; set; }
}

public sealed class FilesetOperationResult
{
    public FilesetOperationStatus Status { get; set; }
    public string? Message { get; set; }
}

public sealed class FilesetEntry
{
    public string Name { get; set; } = string.Empty;
    /// <summary>The path relative to the fileset root, with '/' between folders.</summary>
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
}

public sealed class FilesetEntriesPage
{
    public IReadOnlyList<FilesetEntry> Entries { get; set; } = [];
    /// <summary>Asks for the next page; null on the last one.</summary>
    public int? Continuation { get; set; }
}

public sealed class DeleteEntryItem
{
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public DateTimeOffset? ExpectedModifiedUtc { get; set; }
}

public sealed class DeleteEntriesRequest
{
    public Guid BatchID { get; set; }
    public ChangeAcknowledgement? Acknowledgement { get; set; }
    public IReadOnlyList<DeleteEntryItem> Items { get; set; } = [];
}

public sealed class DeleteEntryResult
{
    public string Path { get; set; } = string.Empty;
    public FilesetOperationStatus Status { get; set; }
    public string? Message { get; set; }
}

public sealed class CompleteBatchRequest
{
    public int FilesAdded { get; set; }
    public int FilesReplaced { get; set; }
    public int FoldersCreated { get; set; }
    public int ItemsDeleted { get; set; }
    public int OperationsFailed { get; set; }
}

public sealed class StartTransferRequest
{
    public Guid BatchID { get; set; }
    public ChangeAcknowledgement? Acknowledgement { get; set; }
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>SHA-256 of the whole file, hexadecimal.</summary>
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>The modified time of the file it replaces; null for a new file.</summary>
    public DateTimeOffset? ExpectedModifiedUtc { get; set; }
}

public sealed class TransferState
{
    public FilesetOperationStatus Status { get; set; }
    public string? Message { get; set; }
    public Guid? TransferID { get; set; }
    public int ChunkSize { get; set; }
    public int ChunkCount { get; set; }
    /// <summary>The modified time of the file already at the path, sent with a conflict.</summary>
    public DateTimeOffset? ExistingModifiedUtc { get; set; }
}

/// <summary>The server refused an operation; the message is written for the person.</summary>
public sealed class FilesetServiceException : Exception
{
    public FilesetServiceException(string message) : base(message)
    {
    }
}

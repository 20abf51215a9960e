namespace Mivatix.DESC.Client.Services;

/// <summary>One local file on its way to a path in the fileset, and where it has got to.</summary>
public sealed class TransferItem
{
    public required string LocalPath { get; init; }

    /// <summary>The path the file takes in the fileset, '/'-separated, relative to its root.</summary>
    public required string RemotePath { get; init; }

    public long Size { get; init; }

    /// <summary>The modified time of the file it replaces; null while nothing is to be replaced.</summary>
    public DateTimeOffset? ExpectedModifiedUtc { get; set; }

    public TransferItemState State { get; set; }

    public long BytesSent { get; set; }

    /// <summary>Why the item was skipped or failed.</summary>
    public string? Message { get; set; }

    public bool IsFinished => State is TransferItemState.Done or TransferItemState.Skipped or TransferItemState.Failed;
}

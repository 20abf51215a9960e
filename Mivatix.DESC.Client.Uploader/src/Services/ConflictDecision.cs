namespace Mivatix.DESC.Client.Services;

/// <summary>
/// Per-item decision offered when a transfer hits a filename conflict.
/// </summary>
public enum ConflictDecision
{
    Replace,     // overwrite this one
    ReplaceAll,  // overwrite this one and every remaining one
    Skip,        // skip this one
    SkipAll,     // skip this one and every remaining one
}

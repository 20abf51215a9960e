namespace Mivatix.DESC.Client.Services;

/// <summary>Whether an upload source can be used, why not, and how many bytes it holds unpacked.</summary>
public sealed class UploadSourceValidationResult
{
    public bool IsValid { get; init; }

    public string? ErrorMessage { get; init; }

    public long UncompressedBytes { get; init; }
}

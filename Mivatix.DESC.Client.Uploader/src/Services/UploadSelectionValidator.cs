namespace Mivatix.DESC.Client.Services;

/// <summary>
/// Validates a folder selected for upload: it must exist and hold files. Its size is that of every
/// file beneath it, which is what will be packaged.
/// </summary>
internal sealed class UploadSelectionValidator : IUploadSelectionValidator
{
    public Task<UploadSourceValidationResult> ValidateUploadSelectionAsync(string filePath)
    {
        if (!Directory.Exists(filePath))
        {
            return Task.FromResult(new UploadSourceValidationResult
            {
                IsValid = false,
                ErrorMessage = "The selected folder does not exist."
            });
        }

        // Hidden and system files are packaged too, so none is skipped here.
        var files = new DirectoryInfo(filePath)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .ToList();

        if (files.Count == 0)
        {
            return Task.FromResult(new UploadSourceValidationResult
            {
                IsValid = false,
                ErrorMessage = "The selected folder holds no files."
            });
        }

        return Task.FromResult(new UploadSourceValidationResult { IsValid = true, UncompressedBytes = files.Sum(f => f.Length) });
    }
}

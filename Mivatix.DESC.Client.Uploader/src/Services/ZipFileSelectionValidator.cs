/*
 * Checks a chosen zip file in a fixed order and returns the first failure as an invalid result
 * with a message, or a valid result carrying the total uncompressed size of all entries. The cheap
 * checks come first: the zip signature test, then the base file's size, then each spanned chunk's
 * size. Only then is the archive opened to inspect its entries. Errors while reading the entries
 * are logged and turned into an invalid result rather than thrown. The work is synchronous, so
 * each result is wrapped in an already completed task.
 */
using Humanizer;
using Ionic.Zip;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client.Services;

/// <summary>
/// Validates zip archives selected for standard upload: the archive must open,
/// must not be password protected, and every spanned chunk must stay within
/// the content service's per-part limit.
/// </summary>
internal sealed class ZipFileSelectionValidator : IUploadSelectionValidator
{
    private const int MaxChunkBytes = Constants.MaxUploadSize;

    private readonly ILogger _logger;

    public ZipFileSelectionValidator(ILoggerFactory loggerFactory)
    {
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory)))
            .CreateLogger(GetType());
    }

    public Task<UploadSourceValidationResult> ValidateUploadSelectionAsync(string filePath)
    {
        // Passing false skips test extraction, so this only checks that the file reads as a zip,
        // not that its entries decompress.
        if (!ZipFile.IsZipFile(filePath, false))
        {
            return Task.FromResult(new UploadSourceValidationResult
            {
                IsValid = false,
                ErrorMessage = "The selected file is not a valid zip archive."
            });
        }

        var fileInfo = new FileInfo(filePath);
        // The limit is inclusive: a file exactly MaxChunkBytes long passes, and one byte more is
        // rejected before any chunk is examined.
        if (fileInfo.Length > MaxChunkBytes)
        {
            return Task.FromResult(new UploadSourceValidationResult
            {
                IsValid = false,
                ErrorMessage =
                    $"The selected zip file is {fileInfo.Length.Bytes().Humanize()}, which exceeds the upload limit. " +
                    $"Please convert it to a spanned archive with segments no larger than {MaxChunkBytes.Bytes().Humanize()} before uploading."
            });
        }

        // Spanned archives ship further chunks alongside the base file; each one
        // must fit the content service's per-part limit.
        string? chunkError = ValidateZipChunks(fileInfo);
        if (chunkError != null)
        {
            return Task.FromResult(new UploadSourceValidationResult { IsValid = false, ErrorMessage = chunkError });
        }

        try
        {
            using var zip = ZipFile.Read(filePath);

            // A single encrypted entry rejects the whole archive.
            if (zip.Entries.Any(e => e.UsesEncryption))
            {
                return Task.FromResult(new UploadSourceValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "The selected zip file is password protected. Please select an unprotected zip file."
                });
            }

            // Summed as a long so that entries adding up past the int range are still reported
            // correctly.
            long totalBytes = zip.Entries.Sum(e => e.UncompressedSize);

            return Task.FromResult(new UploadSourceValidationResult { IsValid = true, UncompressedBytes = totalBytes });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading archive.");
            return Task.FromResult(new UploadSourceValidationResult
            {
                IsValid = false,
                ErrorMessage = "Error reading zip file: " + ex.Message
            });
        }
    }

    private static string? ValidateZipChunks(FileInfo zipFile)
    {
        foreach (var chunk in zipFile.ZipFileChunks())
        {
            // Returns at the first oversized chunk, so only that one is named in the message.
            if (chunk.Length > MaxChunkBytes)
            {
                return $"The spanned archive chunk '{chunk.Name}' is {chunk.Length.Bytes().Humanize()}, which exceeds the upload limit of {MaxChunkBytes.Bytes().Humanize()}.";
            }
        }

        return null;
    }
}

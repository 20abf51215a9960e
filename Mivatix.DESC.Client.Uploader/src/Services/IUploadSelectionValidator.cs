namespace Mivatix.DESC.Client.Services;

/// <summary>Validates an upload selection prior to upload.</summary>
public interface IUploadSelectionValidator
{
   /// <summary>
   /// Implementations are registered by key, one for folders and one for zip files.
   /// </summary>
   Task<UploadSourceValidationResult> ValidateUploadSelectionAsync(string filePath);
}

/*
 * Names the states an upload can be in, start to finish.
 */
namespace Mivatix.DESC.Client;

public enum UploadState
{
   Initial,
   Packaging,
   Compressing,
   Validating,
   Uploading,
   AwaitingServerResponse,
   Processing,
   UploadComplete,
   Cancelled,
   Error,
}

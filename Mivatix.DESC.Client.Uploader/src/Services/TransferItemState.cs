/*
 * Names the states a single transfer item can be in.
 */
namespace Mivatix.DESC.Client.Services;

public enum TransferItemState
{
   Queued,      // not yet started
   Preparing,
   Sending,
   Saving,
   Done,
   Skipped,
   Failed,
}

namespace Mivatix.DESC.Client;

/// <summary>
/// Checks whether a newer build of the app is available.
/// </summary>
public interface IUpdateService
{
   /// <summary>
   /// Callers must check for a null result before using it.
   /// </summary>
   Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default);
}

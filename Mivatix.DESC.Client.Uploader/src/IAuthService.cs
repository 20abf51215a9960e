using Microsoft.Identity.Client;

namespace Mivatix.DESC.Client;

/// <summary>
/// Manages MSAL authentication for the DESC Uploader.
/// </summary>
public interface IAuthService
{
   /// <summary>
   /// Each token call can be cancelled; SignOutAsync takes no token.
   /// </summary>
   Task<AuthenticationResult> GetAccessTokenAsync(CancellationToken ct);
   Task<bool> TrySignInSilentlyAsync(CancellationToken ct);
   Task SignOutAsync();
}

using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Mivatix.DESC.Client;

/// <summary>
/// Signs the person in with Entra ID through MSAL: a public client for the saved Client ID, whose
/// token cache is kept in the app data folder so a later start signs in silently.
/// </summary>
public sealed class AuthService : IAuthService
{
   private const string CacheFileName = "DESC.Uploader.msalcache.bin";

   private readonly ISettingsService _settings;
   private readonly ILogger          _logger;
   private readonly SemaphoreSlim    _gate = new(1, 1);

   private IPublicClientApplication? _client;

   public AuthService(ISettingsService settings, ILoggerFactory loggerFactory)
   {
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _logger   = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
   }

   /// <summary>The API's own scope, named after the saved Client ID.</summary>
   private string[] Scopes => [$"api://{_settings.ClientId}/.default"];

   public async Task<AuthenticationResult> GetAccessTokenAsync(CancellationToken ct)
   {
      IPublicClientApplication client = await GetClientAsync();
      try
      {
         return await AcquireSilentAsync(client, ct);
      }
      catch (MsalUiRequiredException)
      {
         // No cached account, or its refresh token no longer works: the browser asks.
         return await client.AcquireTokenInteractive(Scopes)
                            .WithUseEmbeddedWebView(false)
                            .ExecuteAsync(ct);
      }
   }

   public async Task<bool> TrySignInSilentlyAsync(CancellationToken ct)
   {
      try
      {
         await AcquireSilentAsync(await GetClientAsync(), ct);
         return true;
      }
      catch (MsalUiRequiredException ex)
      {
         _logger.LogDebug(ex, "No cached sign-in.");
         return false;
      }
   }

   public async Task SignOutAsync()
   {
      IPublicClientApplication client = await GetClientAsync();
      foreach (IAccount account in await client.GetAccountsAsync())
         await client.RemoveAsync(account);
   }

   private async Task<AuthenticationResult> AcquireSilentAsync(IPublicClientApplication client, CancellationToken ct)
   {
      IAccount? account = (await client.GetAccountsAsync()).FirstOrDefault()
                          ?? throw new MsalUiRequiredException(MsalError.UserNullError, "No account is signed in.");
      return await client.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
   }

   /// <summary>The public client for the saved Client ID, made at first use; Setup saves it before any sign-in.</summary>
   private async Task<IPublicClientApplication> GetClientAsync()
   {
      await _gate.WaitAsync();
      try
      {
         if (_client is not null)
            return _client;

         IPublicClientApplication client = PublicClientApplicationBuilder.Create(_settings.ClientId)
                                                                          .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs)
                                                                          .WithRedirectUri("http://localhost")
                                                                          .Build();

         var storage = new StorageCreationPropertiesBuilder(CacheFileName, FileSystem.AppDataDirectory).Build();
         MsalCacheHelper cacheHelper = await MsalCacheHelper.CreateAsync(storage);
         cacheHelper.RegisterCache(client.UserTokenCache);

         return _client = client;
      }
      finally
      {
         _gate.Release();
      }
   }
}

// Stand-in for the sign-in service (Entra ID through MSAL), which cannot be had here. It signs in a
// user of the DESC server stand-in through that server's own sign-in endpoint and answers with an
// MSAL AuthenticationResult carrying the server's token and the user's unique id. The signed-in
// account is kept in the app data folder, so silent sign-in works after a restart.
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Identity.Client;

namespace Mivatix.DESC.Client.ConsoleHost;

internal sealed class SignInStandIn(HostConsole console, ISettingsService settings) : IAuthService
{
    private static readonly HttpClient Http = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AuthenticationResult? _current;

    private static string AccountFile => Path.Combine(FileSystem.AppDataDirectory, "signed-in-account.json");

    public async Task<AuthenticationResult> GetAccessTokenAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_current is not null && _current.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(1))
                return _current;
            if (ReadAccount() is { } name)
                return _current = await SignInAsync(name, ct);

            string? typed = await console.AskAsync("[sign-in] Sign in to DESC: type your user name (empty cancels)");
            if (string.IsNullOrWhiteSpace(typed))
                throw new MsalClientException("authentication_canceled", "User canceled authentication.");

            _current = await SignInAsync(typed.Trim(), ct);
            File.WriteAllText(AccountFile, JsonSerializer.Serialize(typed.Trim()));
            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> TrySignInSilentlyAsync(CancellationToken ct)
    {
        if (ReadAccount() is null)
            return false;
        await GetAccessTokenAsync(ct);
        return true;
    }

    public Task SignOutAsync()
    {
        _current = null;
        File.Delete(AccountFile);
        return Task.CompletedTask;
    }

    private static string? ReadAccount() =>
        File.Exists(AccountFile) ? JsonSerializer.Deserialize<string>(File.ReadAllText(AccountFile)) : null;

    private async Task<AuthenticationResult> SignInAsync(string name, CancellationToken ct)
    {
        Uri endpoint = settings.EndpointAddress ?? throw new MsalClientException("no_endpoint", "No DESC address is configured.");
        using HttpResponseMessage response = await Http.PostAsJsonAsync(new Uri(endpoint, "/signin"), new { name }, ct);
        if (!response.IsSuccessStatusCode)
            throw new MsalServiceException("invalid_grant", $"DESC does not know the user '{name}' ({(int)response.StatusCode}).");

        var token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken: ct)
                    ?? throw new MsalServiceException("invalid_response", "DESC sent no token.");
        return new AuthenticationResult(token.AccessToken, false, token.UniqueId, token.ExpiresOn, token.ExpiresOn,
                                        "desc-stand-in", null, null, ["api://desc/.default"], Guid.NewGuid());
    }

    private sealed record TokenResponse(string AccessToken, string UniqueId, DateTimeOffset ExpiresOn);
}

/*
 * Keeps the client id and endpoint address in Preferences.Default and reads them back on every
 * access, so Save and Clear take effect at once. IsConfigured holds only when the stored id parses
 * as a Guid and the stored address as an absolute URI.
 */
namespace Mivatix.DESC.Client;

/// <summary>Connection settings kept in the platform's preferences, so they survive a restart.</summary>
public sealed class SettingsService : ISettingsService
{
   private const string ClientIdKey        = "ClientId";
   private const string EndpointAddressKey = "EndpointAddress";

   public bool IsConfigured => Guid.TryParse(ClientId, out _) && EndpointAddress is not null;

   public string ClientId => Preferences.Default.Get(ClientIdKey, string.Empty);

   public Uri? EndpointAddress =>
      Uri.TryCreate(Preferences.Default.Get(EndpointAddressKey, string.Empty), UriKind.Absolute, out Uri? address) ? address : null;

   public void Save(string clientId, Uri endpointAddress)
   {
      // A blank id is rejected here, but the id is not checked to be a Guid, so IsConfigured can
      // still be false after a successful Save.
      ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
      ArgumentNullException.ThrowIfNull(endpointAddress);
      Preferences.Default.Set(ClientIdKey, clientId);
      Preferences.Default.Set(EndpointAddressKey, endpointAddress.ToString());
   }

   public void Clear()
   {
      Preferences.Default.Remove(ClientIdKey);
      Preferences.Default.Remove(EndpointAddressKey);
   }
}

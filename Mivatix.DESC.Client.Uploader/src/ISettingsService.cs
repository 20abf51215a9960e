/*
 * Declares the store for the client ID and endpoint address that the API clients read.
 */
namespace Mivatix.DESC.Client;

/// <summary>Connection settings — ClientId and EndpointAddress.</summary>
public interface ISettingsService
{
   bool IsConfigured { get; }
   string ClientId { get; }
   Uri? EndpointAddress { get; }
   void Save(string clientId, Uri endpointAddress);
   void Clear();
}

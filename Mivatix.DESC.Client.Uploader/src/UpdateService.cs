using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Mivatix.DESC.Client;

/// <summary>The manifest at <see cref="Constants.UpdateManifestUrl"/> describing the latest build.</summary>
internal sealed class ReleaseManifest
{
   [JsonPropertyName("version")]
   public string? Version { get; set; }

   [JsonPropertyName("notes")]
   public string? Notes { get; set; }

   [JsonPropertyName("isMandatory")]
   public bool IsMandatory { get; set; }

   [JsonPropertyName("downloadUrl")]
   public string? DownloadUrl { get; set; }

   /// <summary>The lowest .NET runtime the release runs on; null when any will do.</summary>
   [JsonPropertyName("requiredDotNet")]
   public string? RequiredDotNet { get; set; }
}

/// <summary>Reads the release manifest and tells whether it names a newer build than this one.</summary>
public sealed class UpdateService : IUpdateService
{
   private readonly IHttpClientFactory _httpClientFactory;
   private readonly ILogger            _logger;

   public UpdateService(IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
   {
      _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
      _logger            = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
   }

   public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
   {
      HttpClient       client   = _httpClientFactory.CreateClient(Constants.UpdateClientKey);
      ReleaseManifest? manifest = await client.GetFromJsonAsync(Constants.UpdateManifestUrl, UpdateJsonContext.Default.ReleaseManifest, ct);

      Version current = Normalize(typeof(UpdateService).Assembly.GetName().Version);
      return Compare(manifest, current, Environment.Version, _logger);
   }

   /// <summary>
   /// An <see cref="UpdateInfo"/> when the manifest names a version above <paramref name="current"/>;
   /// null when it names none, an unreadable one, or one that is not newer.
   /// </summary>
   internal static UpdateInfo? Compare(ReleaseManifest? manifest, Version current, Version running, ILogger logger)
   {
      if (!Version.TryParse(manifest?.Version, out Version? latest))
      {
         logger.LogWarning("The release manifest names no readable version ({Version}).", manifest?.Version);
         return null;
      }

      latest = Normalize(latest);
      if (latest <= current)
         return null;

      Version? requiredDotNet = Version.TryParse(manifest!.RequiredDotNet, out Version? required) ? required : null;
      return new UpdateInfo(current, latest, manifest.Notes, manifest.IsMandatory,
                            manifest.DownloadUrl ?? Constants.UpdateDownloadUrl, requiredDotNet, running);
   }

   /// <summary>Three parts, unset ones as zero, so 1.2 and 1.2.0.0 compare as equal.</summary>
   private static Version Normalize(Version? version) =>
      version is null ? new Version(0, 0, 0) : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
}

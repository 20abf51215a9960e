namespace Mivatix.DESC.Client;

using System.Text.Json.Serialization;

// ── Source-generated serializer context ───────────────────────────────────
// This static context drives JSON serialization WITHOUT runtime reflection,
// making it compatible with trimmed and AOT builds.
//
// Usage:
//   var json = JsonSerializer.Serialize(obj, UpdateJsonContext.Default.ReleaseManifest);
//   var obj  = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.ReleaseManifest);
// ──────────────────────────────────────────────────────────────────────────
[JsonSerializable(typeof(ReleaseManifest))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}

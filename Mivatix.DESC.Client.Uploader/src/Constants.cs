/*
 * Holds app-wide constants: the keys under which the folder and zip validators and the named HTTP
 * clients are registered, the title-bar pill text, an upload size limit, and the manifest and
 * download URLs for self-update.
 */
using Microsoft.Maui.Graphics;

namespace Mivatix.DESC.Client;

internal static class Constants
{
   #region UI Constants

   /// <summary>
   /// The Windows title bar shows this text in its pill when no update is flagged, and collapses
   /// the pill when the text is empty.
   /// </summary>
   internal const string    TitleBarPill    = "";

   #endregion

   #region Keyed Service names

   public const string FolderValidatorKey  = "Folder";
   public const string ZipFileValidatorKey = "ZipFile";
   public const string ApiClientKey        = "ApiClient";

   #endregion

   #region Meta Data

   public const int MaxUploadSize = 2137435072;

   #endregion

   #region Self-Update

   public const string UpdateClientKey = "UpdateClient";

   /// <summary>Manifest describing the latest build.</summary>
   public const string UpdateManifestUrl = "https://updates.example/desc/DESC.Uploader.version.json";

   /// <summary>Zip of the latest build.</summary>
   public const string UpdateDownloadUrl = "https://updates.example/desc/DESC.Uploader.zip";

   #endregion
}

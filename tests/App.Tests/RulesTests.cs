/*
 * Feeds the app's rule code hand-built inputs and checks its outputs: exception chains built from
 * nested constructors, release manifests compared with fixed app and runtime versions, and folders
 * and zips written into a fresh temporary directory that Dispose deletes. Zips are built with the
 * Ionic.Zip library, and an oversized segment is made sparse by setting its length.
 */
using Ionic.Zip;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix.DESC.Client;
using Mivatix.DESC.Client.Services;
using ApiException = Mivatix.DESC.Client.Proxies.Upload.ApiException;

namespace App.Tests;

/// <summary>
/// The rules the app's own code carries: finding the API error in a chain, the update check, and
/// the validation of a folder or zip file chosen for upload. No app process is started.
/// </summary>
public sealed class RulesTests : IDisposable
{
   /// <summary>
   /// A GUID in N format keeps each instance's folder apart from others created in parallel.
   /// </summary>
   private readonly string _dir = Directory.CreateDirectory(
      Path.Combine(Path.GetTempPath(), "desc-rules-" + Guid.NewGuid().ToString("N"))).FullName;

   public void Dispose() => Directory.Delete(_dir, recursive: true);

   private static ApiException Api(int status, Exception? inner = null) =>
      new("failed", status, "body", new Dictionary<string, IEnumerable<string>>(), inner);

   [Fact]
   public void FindApiException_ReturnsFirstApiExceptionInInnerChain_OrNull()
   {
      // Both the outer exception and its inner one are API exceptions; the outer is returned, so
      // the search stops at the first match.
      ApiException top = Api(400, Api(500));
      Assert.Same(top, IErrorHandler.FindApiException(top));

      ApiException deep = Api(409, new IOException("io"));
      var chain = new InvalidOperationException("a", new AggregateException(new HttpRequestException("b", deep)));
      // The search passes through an AggregateException and an HttpRequestException to reach the
      // API exception further down.
      Assert.Same(deep, IErrorHandler.FindApiException(chain));

      Assert.Null(IErrorHandler.FindApiException(new InvalidOperationException("a", new IOException("b"))));
      Assert.Null(IErrorHandler.FindApiException(null));
   }

   /// <summary>"(none)" stands for no manifest at all.</summary>
   [Theory]
   [InlineData("1.2.1", true)]
   [InlineData("1.2.0.0", false)]   // 1.2.0.0 is 1.2.0
   [InlineData("(none)", false)]
   public void UpdateCompare_OffersOnlyNewerVersion_WithManifestFields(string? version, bool offered)
   {
      ReleaseManifest? manifest = version == "(none)" ? null : new ReleaseManifest
      {
         Version = version, Notes = "notes", IsMandatory = true, DownloadUrl = null,
      };
      var current = new Version(1, 2, 0);

      // The runtime version 10.0.0 only fills the argument; these manifests set no runtime
      // requirement.
      UpdateInfo? info = UpdateService.Compare(manifest, current, new Version(10, 0, 0), NullLogger.Instance);

      if (!offered)
      {
         Assert.Null(info);
         return;
      }
      Assert.NotNull(info);
      Assert.Equal(Version.Parse(version!), info.LatestVersion);
      Assert.Equal(current, info.CurrentVersion);
      Assert.Equal("notes", info.Notes);
      Assert.True(info.IsMandatory);
      // The manifest's download address is null, so the built-in address is offered instead.
      Assert.Equal(Constants.UpdateDownloadUrl, info.DownloadUrl);
   }

   [Theory]
   [InlineData("not-a-version", true)]  // an unreadable requirement counts as none
   [InlineData("10.0.2", true)]
   [InlineData("10.0.3", false)]
   public void UpdateCompare_FlagsRuntimeBelowRequiredDotNet(string? requiredDotNet, bool sufficient)
   {
      var manifest = new ReleaseManifest
      {
         Version = "2.0.0", IsMandatory = false, DownloadUrl = "https://example.test/new.zip", RequiredDotNet = requiredDotNet,
      };

      // The runtime is 10.0.2: a requirement equal to it passes, one patch higher fails, and the
      // update is offered either way.
      UpdateInfo? info = UpdateService.Compare(manifest, new Version(1, 0, 0), new Version(10, 0, 2), NullLogger.Instance);

      Assert.NotNull(info);
      Assert.Equal(sufficient, info.IsDotNetSufficient);
      Assert.False(info.IsMandatory);
      // A download address given in the manifest is kept as is.
      Assert.Equal("https://example.test/new.zip", info.DownloadUrl);
   }

   /// <summary>A folder with no files is refused in the Main page's job test.</summary>
   [Fact]
   public async Task FolderValidator_NeedsAnExistingFolder_AndSumsAllFileSizes()
   {
      var validator = new UploadSelectionValidator();

      UploadSourceValidationResult missing = await validator.ValidateUploadSelectionAsync(Path.Combine(_dir, "missing"));
      Assert.False(missing.IsValid);
      Assert.Contains("does not exist", missing.ErrorMessage);

      string full = Path.Combine(_dir, "full");
      Directory.CreateDirectory(Path.Combine(full, "a", "b"));
      File.WriteAllBytes(Path.Combine(full, "top.bin"), new byte[10]);
      File.WriteAllBytes(Path.Combine(full, "a", "b", "deep.bin"), new byte[200]);
      string hidden = Path.Combine(full, "a", ".hidden");
      File.WriteAllBytes(hidden, new byte[3000]);
      File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden); // no-op on Linux: the dot does it
      UploadSourceValidationResult ok = await validator.ValidateUploadSelectionAsync(full);
      Assert.True(ok.IsValid, ok.ErrorMessage);
      // 10 + 200 + 3000 = 3210: the nested file and the hidden one are both counted.
      Assert.Equal(3210, ok.UncompressedBytes);
   }

   /// <summary>
   /// Writes a zip whose entries under dir/ hold zero bytes of the given sizes, and returns its
   /// path.
   /// </summary>
   private string MakeZip(string name, params int[] entrySizes)
   {
      string path = Path.Combine(_dir, name);
      using var zip = new ZipFile();
      for (int i = 0; i < entrySizes.Length; i++)
         zip.AddEntry($"dir/entry{i}.bin", new byte[entrySizes[i]]);
      zip.Save(path);
      return path;
   }

   [Fact]
   public async Task ZipValidator_AcceptsPlainZip_WithSumOfUncompressedEntries()
   {
      string path = MakeZip("good.zip", 3000, 7000, 0);

      UploadSourceValidationResult result =
         await new ZipFileSelectionValidator(NullLoggerFactory.Instance).ValidateUploadSelectionAsync(path);

      Assert.True(result.IsValid, result.ErrorMessage);
      // 3000 + 7000 + 0 = 10000 uncompressed; the empty entry neither adds to the total nor makes
      // the zip invalid.
      Assert.Equal(10000, result.UncompressedBytes);
   }

   /// <summary>A non-zip and an encrypted zip are refused in the Main page's job test.</summary>
   [Fact]
   public async Task ZipValidator_RefusesOversizedChunk()
   {
      // The zip only has to exist; the check that fails is on the .z01 segment beside it, and the
      // message names that segment.
      string path = MakeZip("spanned.zip", 100);
      // Sparse: one byte over the per-part limit without using the disk.
      using (var chunk = new FileStream(Path.Combine(_dir, "spanned.z01"), FileMode.CreateNew))
         chunk.SetLength(2137435072L + 1);

      UploadSourceValidationResult result =
         await new ZipFileSelectionValidator(NullLoggerFactory.Instance).ValidateUploadSelectionAsync(path);

      Assert.False(result.IsValid);
      Assert.Contains("'spanned.z01'", result.ErrorMessage);
   }
}

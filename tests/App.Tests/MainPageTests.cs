/*
 * Drives the Main page through the console as a user would: startup and retry, search, choosing an
 * upload source, uploading, scheduled maintenance and sign-out. Tests change the server's
 * settings.json and maintenance.json through the fixture to force failures, size limits or
 * maintenance windows, and Dispose restores both files and deletes the temporary work folder.
 * Pickers are answered through PickFolderAsync or PickZipAsync, which share AnswerAsync: a null
 * refusal expects the path to be accepted, otherwise an alert with that text. Uploads go through
 * UploadAsync, which confirms and waits up to 60 seconds.
 */
using System.Security.Cryptography;
using Ionic.Zip;
using Proxies.Tests;

namespace App.Tests;

/// <summary>The Main page: start, search, upload sources, upload, maintenance and sign-out, run from the console as a user would.</summary>
[Collection("app")]
public sealed class MainPageTests(DescServerFixture server) : IDisposable
{
    /// <summary>
    /// The search entry as rendered; its presence shows the Main page is usable.
    /// </summary>
    private const string Search = "entry 'Search by fileset ID or title…'";
    /// <summary>
    /// Read once per test instance, so every change to settings.json can be undone.
    /// </summary>
    private readonly string _settings = File.ReadAllText(Path.Combine(server.DataDir, "settings.json"));
    private readonly string _work = Directory.CreateTempSubdirectory("desc-main-").FullName;

    public void Dispose()
    {
        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), _settings);
        // An empty JSON array clears any maintenance a test scheduled.
        File.WriteAllText(Path.Combine(server.DataDir, "maintenance.json"), "[]");
        Directory.Delete(_work, recursive: true);
    }

    [Fact]
    public async Task Start_shows_the_initialization_error_and_retry_greets_with_the_alias_placeholder()
    {
        // Invalid JSON makes the app's initialization fail.
        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), "{ broken");
        await using var app = AppHost.StartSignedIn(server.BaseUrl);
        await app.WaitForAsync(@"Failed to initialize\. Please check your connection\..*\(Retry\)");

        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), _settings);
        // After the settings are restored, Retry shows the greeting and search.
        await app.SendAndWaitAsync("press Retry", $"Hello, Alice Andersen.*{Search}");
    }

    [Fact]
    public async Task Search_groups_by_owner_selects_clears_and_sign_out_returns_to_login()
    {
        await using var app = await SignedInAsync();
        // A one-letter query, replaced at once by "co".
        app.Send("type Search = P");
        // Results are grouped under owner headings.
        await app.SendAndWaitAsync("type Search = co", @"-- alice --\n\s+\[\d+\] \[ABC12\]  Cohort survey 2023.*-- bob --\n\s+\[\d+\] \[GHI56\]  Prescribing records");
        // No search request with the single letter P appears in the server's log.
        Assert.DoesNotContain("query=P&", server.ReadLog());

        await app.SendAndWaitAsync("select Cohort", $@"{Search}: alice: \[ABC12\] Cohort survey 2023\n.*\(Manage Files\)\n");
        // Clearing empties the search and disables Manage Files.
        await app.SendAndWaitAsync("press Clear", $@"{Search}: \n.*\(Manage Files\) disabled");
        await app.SendAndWaitAsync("press Sign Out", "=== LoginPage ===");
    }

    [Fact]
    public async Task Upload_sources_are_validated_by_the_app_and_by_the_server()
    {
        await using var app = await SignedInAsync("ABC12");
        string empty = Directory.CreateDirectory(Path.Combine(_work, "empty")).FullName;
        // A folder without files is refused by the app.
        await PickFolderAsync(app, empty, "The selected folder holds no files.");

        string text = Path.Combine(_work, "notes.zip");
        // A text file with a .zip name is refused as not a zip.
        File.WriteAllText(text, "not a zip");
        await PickZipAsync(app, text, "The selected file is not a valid zip archive.");

        string locked = Path.Combine(_work, "locked.zip");
        // An AES-encrypted archive is refused as password protected.
        using (var zip = new ZipFile { Password = "secret", Encryption = EncryptionAlgorithm.WinZipAes256 })
        {
            zip.AddEntry("a.txt", "secret data");
            zip.Save(locked);
        }
        await PickZipAsync(app, locked, "The selected zip file is password protected.");

        string folder = MakeFolder("files", 3, 4000);
        // A limit of 100 bytes makes the server refuse the 3 × 4000-byte folder.
        server.WriteJson("settings.json", new { maxUploadBytes = 100 });
        await PickFolderAsync(app, folder, @"Server Validation Failed\n.*larger than");

        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), _settings);
        // With the settings restored, the same folder is accepted and named in the entry.
        await PickFolderAsync(app, folder, null);
        await app.WaitForAsync($"entry 'Directory Name': {folder}");
    }

    [Fact]
    public async Task Upload_of_a_folder_and_of_a_spanned_zip_stores_what_was_sent()
    {
        await using var app = await SignedInAsync("ABC12");
        // Temporary upload packages present before the test, to check none are left behind.
        string before = string.Join(',', TempPackages());

        await PickFolderAsync(app, MakeFolder("study", 4, 50_000), null);
        // The clipboard line holds 32 upper-case hex characters, the checksum the server must log.
        string checksum = (await UploadAsync(app, @"\[clipboard\] ([0-9A-F]{32})")).Split(' ')[1];
        await app.WaitForAsync($"Upload Complete.*{checksum}");
        app.Send("");
        await app.WaitForAsync(@"Upload completed successfully\..*progress 100 %");
        // The folder package went in one part with the same MD5.
        Assert.Contains($"in 1 parts, MD5 {checksum}", server.ReadLog());
        Assert.Equal(before, string.Join(',', TempPackages()));

        // A spanned zip goes part by part, the .zip last, and the server joins them in that order.
        string spanned = Path.Combine(_work, "spanned.zip");
        // 150,000 stored bytes in 65,536-byte segments give three files: .z01, .z02 and the .zip.
        using (var zip = new ZipFile { MaxOutputSegmentSize = 65536, CompressionLevel = Ionic.Zlib.CompressionLevel.None })
        {
            zip.AddEntry("data.bin", RandomNumberGenerator.GetBytes(150_000));
            zip.Save(spanned);
        }
        await PickZipAsync(app, spanned, null);
        await UploadAsync(app, "Upload Complete");
        app.Send("");
        Assert.Contains("in 3 parts", server.ReadLog());
        // The parts joined in order: .z01, .z02, then the .zip.
        byte[] sent = [.. File.ReadAllBytes(Path.ChangeExtension(spanned, ".z01")), .. File.ReadAllBytes(Path.ChangeExtension(spanned, ".z02")), .. File.ReadAllBytes(spanned)];
        // The newest file the server received for ABC12.
        FileInfo received = new DirectoryInfo(Path.Combine(server.DataDir, "received", "ABC12")).GetFiles().MaxBy(f => f.LastWriteTimeUtc)!;
        Assert.Equal(sent, File.ReadAllBytes(received.FullName));
    }

    [Fact]
    public async Task Upload_ends_as_an_error_when_a_part_is_refused_and_as_cancelled_when_cancelled()
    {
        await using var app = await SignedInAsync("ABC12");
        // An 80,000,000-byte file, used for the cancel part.
        string folder = MakeFolder("big", 1, 80_000_000);
        await PickFolderAsync(app, MakeFolder("small", 2, 70_000), null);
        // A part limit of 1000 bytes makes the server refuse the small folder's first part.
        server.WriteJson("settings.json", new { maxPartBytes = 1000 });
        await UploadAsync(app, @"An error occurred during upload\..*Upload failed\.");

        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), _settings);
        // Close returns to the form with Submit.
        await app.SendAndWaitAsync("press Close", @"\(Submit\)");
        await PickFolderAsync(app, folder, null);
        // Waits until packaging is under way before cancelling.
        await UploadAsync(app, @"Packaging files…");
        await app.SendAndWaitAsync("press Cancel", @"\[alert\] Cancel Upload");
        // Answer 2 cancels; up to 60 seconds are allowed.
        await app.SendAndWaitAsync("2", @"Upload was cancelled\.", 60);
        // No upload package may remain in the temp folder.
        Assert.Empty(TempPackages());
    }

    [Fact]
    public async Task Maintenance_shows_the_indicator_locks_out_while_it_runs_and_unlocks_after()
    {
        var now = DateTimeOffset.UtcNow;
        // Two windows: 10 to 18 seconds from now, then 23 to 24 seconds.
        server.WriteJson("maintenance.json", new[]
        {
            new { title = "Storage upgrade", description = "Disks are replaced.", startUtc = now.AddSeconds(10), endUtc = now.AddSeconds(18) },
            new { title = "Network check", description = "", startUtc = now.AddSeconds(23), endUtc = now.AddSeconds(24) },
        });
        await using var app = await SignedInAsync();
        // The maintenance button lists both windows.
        await app.SendAndWaitAsync("press Scheduled maintenance", @"\[alert\] Scheduled Maintenance\nStorage upgrade\n.*Disks are replaced\..*Network check");
        app.Send("");

        // Waits up to 30 seconds for the first window to start.
        await app.WaitForAsync(@"Maintenance in progress\).*DESC is offline for scheduled maintenance until about.*===", 30);
        // The search entry is not on the locked Main page.
        Assert.DoesNotContain(Search, app.Recent[app.Recent.LastIndexOf("=== MainPage", StringComparison.Ordinal)..]);

        app.Mark();
        // After the windows end the greeting and search return, within 40 seconds.
        await app.WaitForAsync($@"Hello, Alice Andersen\n.*{Search}", 40);
    }

    private async Task<AppHost> SignedInAsync(string? fileset = null)
    {
        var app = AppHost.StartSignedIn(server.BaseUrl);
        await app.WaitForAsync("Hello, Alice Andersen");
        // With a fileset ID, also searches and selects it so Manage Files is offered.
        if (fileset is not null)
        {
            await app.SendAndWaitAsync($"type Search = {fileset}", $@"\[{fileset}\]");
            await app.SendAndWaitAsync($"select {fileset}", @"\(Manage Files\)\n");
        }
        return app;
    }

    private static async Task PickFolderAsync(AppHost app, string folder, string? refusal)
    {
        await app.SendAndWaitAsync("press icon", @"\[action sheet\] What would you like to upload\?");
        await app.SendAndWaitAsync("A folder", @"\[folder picker\]");
        await AnswerAsync(app, folder, refusal);
    }

    private static async Task PickZipAsync(AppHost app, string file, string? refusal)
    {
        await app.SendAndWaitAsync("press icon", @"\[action sheet\]");
        // The zip option shows an alert before the file picker.
        await app.SendAndWaitAsync("An existing zip file", @"\[alert\] Existing Zip File");
        await app.SendAndWaitAsync("", @"\[file picker\]");
        await AnswerAsync(app, file, refusal);
    }

    private static async Task AnswerAsync(AppHost app, string path, string? refusal)
    {
        // No refusal: the path must be accepted and shown.
        if (refusal is null)
        {
            await app.SendAndWaitAsync(path, $"entry 'Directory Name': {path}");
            return;
        }
        // A refusal must appear in an alert, which the empty send then closes.
        await app.SendAndWaitAsync(path, @"\[alert\] .*" + refusal);
        app.Send("");
    }

    private static async Task<string> UploadAsync(AppHost app, string expected)
    {
        await app.SendAndWaitAsync("press Submit", @"\[alert\] Confirm Upload");
        // Option 1 confirms the upload; the expected text is awaited up to 60 seconds.
        return await app.SendAndWaitAsync("1", expected, 60);
    }

    private string MakeFolder(string name, int files, int size)
    {
        // Creates name/sub and keeps name as the folder.
        string folder = Directory.CreateDirectory(Path.Combine(_work, name, "sub")).Parent!.FullName;
        // Even-numbered files go into sub, odd ones into the folder itself, e.g. for 3 files file0
        // and file2 in sub and file1 at the top.
        for (int i = 0; i < files; i++)
            File.WriteAllBytes(Path.Combine(folder, i % 2 == 0 ? "sub" : ".", $"file{i}.bin"), RandomNumberGenerator.GetBytes(size));
        return folder;
    }

    /// <summary>
    /// Upload packages in the temp folder named desc_upload_*.
    /// </summary>
    private static string[] TempPackages() => Directory.GetFiles(Path.GetTempPath(), "desc_upload_*");
}

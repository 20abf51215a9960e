/*
 * Drives the app through its console as a user would: it signs in, opens filesets by ID, then
 * browses, adds, replaces and deletes entries, checking both the rendered page text and the files
 * the server writes under its data directory. Each test writes its remote entries under a random
 * suffix and its local sources into a temporary folder removed on Dispose, so runs sharing the
 * same filesets do not see each other's entries. Expected screens are regular expressions; Settled
 * waits for the page to accept the next change, Page cuts out the last rendered page and MenuOf
 * reads a row's menu number from it. Two tests route the app's traffic through the nested Proxy,
 * whose Before hook can hold a request, fail it or edit the server's data before it is forwarded.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Proxies.Tests;

namespace App.Tests;

/// <summary>Browsing a fileset and changing it under its impact warnings, from the console as a user would.</summary>
[Collection("app")]
public sealed class FilesetJobTests(DescServerFixture server) : IDisposable
{
    /// <summary>
    /// Local source files for the pickers; Dispose deletes it with everything in it.
    /// </summary>
    private readonly DirectoryInfo _local = Directory.CreateTempSubdirectory("desc-fileset-");
    /// <summary>
    /// Eight hex characters of a new GUID, appended to remote names so entries from different runs
    /// in the same fileset never clash.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => _local.Delete(recursive: true);

    [Fact]
    public async Task Browse_opens_folders_goes_up_refreshes_pages_on_and_a_second_fileset_shows_its_own()
    {
        // Creating browse-<id>/inner and keeping its parent leaves the folder with one empty
        // subfolder, which the later "select inner" step relies on.
        string folder = Directory.CreateDirectory(Remote("ABC12", "browse-" + _id, "inner")).Parent!.FullName;
        // Two-digit names (f01 … f55) sort in numeric order, so f49 is the last file on the first
        // page and f55 the last overall.
        for (int i = 1; i <= 55; i++)
            File.WriteAllText(Path.Combine(folder, $"f{i:00}.txt"), "x");
        // A file in a second fileset, used to check that its page lists only its own entries and
        // nothing from ABC12.
        File.WriteAllText(Remote("DEF34", $"def-{_id}.txt"), "x");
        await using var app = await SignInAsync(server.BaseUrl);
        await OpenAsync(app, "ABC12", "Editable");

        // 56 entries: the folder and 49 files on the first page of 50, the rest on the next.
        string first = await app.SendAndWaitAsync($"select browse-{_id}", $@"  /browse-{_id}\r?\n[^=]*f49\.txt[^=]*\(Load More\)");
        // f50 would be the 51st entry (folder plus 50 files), one past the first page.
        Assert.DoesNotContain("f50.txt", first);
        // After Load More the second page holds the last six files, ending with f55.
        await app.SendAndWaitAsync("press Load More", @"f55\.txt");
        // The [^=]* gaps keep the match inside one rendered page, because every page starts with a
        // line of "===".
        await app.SendAndWaitAsync("show", @"f01\.txt[^=]*f55\.txt[^=]*===");
        // With all 56 entries loaded there is no further page, so the button is gone.
        Assert.DoesNotContain("Load More", Page(app));

        // inner was created empty, so opening it shows the empty-folder text under its path.
        await app.SendAndWaitAsync("select inner", $@"  /browse-{_id}/inner\r?\n[^=]*This folder is empty\.");
        // Up returns to the parent path, where inner is listed with the folder icon.
        await app.SendAndWaitAsync("press Up", $@"  /browse-{_id}\r?\n[^=]*📁 · inner");
        // The file is written directly on the server side while the app shows the folder; the test
        // then expects Refresh to list it.
        File.WriteAllText(Path.Combine(folder, "a-new.txt"), "x");
        await app.SendAndWaitAsync("press Refresh", @"📄 · a-new\.txt");

        // Back returns to the Main page so the next fileset is opened from the search.
        await app.SendAndWaitAsync("press Back", "=== MainPage ===");
        await OpenAsync(app, "DEF34", "Approved");
        await app.SendAndWaitAsync("show", $@"def-{_id}\.txt");
        // Nothing named browse- may leak from the previous fileset's listing into this page.
        Assert.DoesNotContain("browse-", Page(app));
    }

    [Fact]
    public async Task Changes_on_editable_data_add_answer_conflicts_replace_delete_and_report_to_the_server()
    {
        // The remote target folder, empty at the start; later assertions read the server's copies
        // from here.
        string folder = Directory.CreateDirectory(Remote("ABC12", "chg-" + _id)).FullName;
        // Originals for the first add; their content differs from the again/ versions so a
        // replacement can be told apart.
        string a = Local("a.txt", "one"), b = Local("b.txt", "two");
        // Same names as a and b but new content, plus c, which does not exist remotely yet.
        string a2 = Local("again/a.txt", "ONE!"), b2 = Local("again/b.txt", "TWO!"), c = Local("again/c.txt", "three");
        // A tree of nested folders with one file in each level, for the Add Folder step.
        Local("tree/x.txt", "x"); Local("tree/sub/y.txt", "y"); Local("tree/sub/deep/z.txt", "z");
        // An empty folder in the tree, to check that folders without files are still created.
        Directory.CreateDirectory(Path.Combine(_local.FullName, "tree", "empty"));
        // Log length now, so later checks read only what this test caused.
        int logStart = server.ReadLog().Length;
        await using var app = await SignInAsync(server.BaseUrl);
        await OpenAsync(app, "ABC12", "Editable");
        await app.SendAndWaitAsync($"select chg-{_id}", "This folder is empty");

        await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
        // Several picked paths are joined with ';'.
        await app.SendAndWaitAsync($"{a};{b}", Settled("2 saved, 0 skipped, 0 failed"));

        // Two of three exist: the first asked is replaced, the second skipped.
        await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
        // Only one conflict is asked at a time and the order of a and b is not fixed, so the first
        // prompt's text is kept to learn which file was asked first.
        string asked = await app.SendAndWaitAsync($"{a2};{b2};{c}", $@"\[action sheet\] chg-{_id}/\w\.txt already exists");
        // Replace answers the first prompt; the second conflict then gets its own prompt.
        await app.SendAndWaitAsync("Replace", $@"\[action sheet\] chg-{_id}/\w\.txt already exists");
        // The empty answer leaves the second conflict skipped: one replaced plus c added gives 2
        // saved and 1 skipped.
        await app.SendAndWaitAsync("", Settled("2 saved, 1 skipped, 0 failed"));
        // The file named in the first prompt was replaced and the other kept.
        string replaced = asked.Contains("a.txt") ? "a.txt" : "b.txt", kept = replaced == "a.txt" ? "b.txt" : "a.txt";
        // The replaced remote file now holds the again/ content.
        Assert.Equal(File.ReadAllText(Path.Combine(_local.FullName, "again", replaced)), File.ReadAllText(Path.Combine(folder, replaced)));
        // The kept remote file still holds the first add's content.
        Assert.Equal(File.ReadAllText(Path.Combine(_local.FullName, kept)), File.ReadAllText(Path.Combine(folder, kept)));

        await app.SendAndWaitAsync("press Add Folder", @"\[folder picker\]");
        await app.SendAndWaitAsync(Path.Combine(_local.FullName, "tree"), Settled("3 saved, 0 skipped, 0 failed"));
        // The empty subfolder reached the server although it held no file.
        Assert.True(Directory.Exists(Path.Combine(folder, "tree", "empty")));
        string log = server.ReadLog()[logStart..];
        // Since "%2Ftree" also prefixes the encoded sub-paths, the last folder request under tree
        // must come before the first file written under tree: folders are created before their
        // files.
        Assert.True(log.LastIndexOf($"/folders?path=chg-{_id}%2Ftree", StringComparison.Ordinal) < log.IndexOf($"'chg-{_id}/tree/", StringComparison.Ordinal));

        // A blank name creates nothing; a name creates the folder.
        await app.SendAndWaitAsync("press New Folder", @"\[prompt\] New Folder");
        // A name of only spaces gives no prompt or error; the page is simply free again.
        await app.SendAndWaitAsync("   ", Settled(""));
        await app.SendAndWaitAsync("press New Folder", @"\[prompt\] New Folder");
        // The new folder appears in the listing with the folder icon.
        await app.SendAndWaitAsync("made", Settled(@"[^=]*📁 · made"));

        // A file's menu offers Delete and Replace….
        await app.SendAndWaitAsync("press " + MenuOf(app, replaced), $@"\[action sheet\] {replaced}\r?\n\[1\] Delete  \[2\] Replace…");
        // Option 2 opens a single-file picker for the replacement.
        await app.SendAndWaitAsync("2", @"\[file picker\] Select the replacement");
        // c's content replaces the earlier replaced file under its old name.
        await app.SendAndWaitAsync(c, Settled("1 saved, 0 skipped, 0 failed"));
        Assert.Equal("three", File.ReadAllText(Path.Combine(folder, replaced)));

        // The kept file is deleted next, through its own menu.
        await app.SendAndWaitAsync("press " + MenuOf(app, kept), @"\[action sheet\]");
        await app.SendAndWaitAsync("Delete", $@"\[alert\] Delete\r?\nPermanently delete “{kept}”\?");
        // Answer 1 confirms the delete alert.
        await app.SendAndWaitAsync("1", Settled($@"Deleted {kept}\."));
        // A folder's menu offers only Delete.
        await app.SendAndWaitAsync("press " + MenuOf(app, "tree"), @"\[action sheet\] tree\r?\n\[1\] Delete  \[enter\]");
        await app.SendAndWaitAsync("Delete", @"Permanently delete the folder “tree” and everything in it\?");
        await app.SendAndWaitAsync("1", Settled(@"Deleted tree\."));
        // Both the file and the whole tree folder are gone on the server.
        Assert.False(File.Exists(Path.Combine(folder, kept)) || Directory.Exists(Path.Combine(folder, "tree")));

        // A file cannot take the place of the folder "made"; the other one is saved.
        await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
        // A local file named "made" would overwrite the folder "made"; the alert lists it while
        // d.txt still goes through.
        await app.SendAndWaitAsync($"{Local("made", "m")};{Local("d.txt", "d")}", $@"\[alert\] 1 Could Not Be Saved\r?\n• chg-{_id}/made: A file cannot be written");
        // Closing the alert settles the batch as 1 saved and 1 failed.
        await app.SendAndWaitAsync("", Settled("1 saved, 0 skipped, 1 failed"));

        log = server.ReadLog()[logStart..];
        // The blank New Folder name never reached the server as a folder request.
        Assert.DoesNotContain($"folders?path=chg-{_id}%2F -", log);
        // Each batch logs one summary line; Assert.Matches checks that each is present, not their
        // order.
        foreach (string summary in new[] { "2 added, 0 replaced, 0 folders", "1 added, 1 replaced, 0 folders", "3 added, 0 replaced, 3 folders", "0 added, 0 replaced, 1 folders",
                     "0 added, 1 replaced, 0 folders", "0 added, 0 replaced, 0 folders created, 1 deleted", "1 added, 0 replaced, 0 folders created, 0 deleted, 1 failed" })
            Assert.Matches($"Batch [0-9a-f-]+ on ABC12: {summary}", log);
    }

    [Fact]
    public async Task Approved_and_in_use_data_ask_first_a_stale_delete_is_confirmed_again_and_the_limit_refuses_early()
    {
        // A file in the Approved fileset DEF34, deleted in this test.
        string victim = $"warn-{_id}.txt";
        File.WriteAllText(Remote("DEF34", victim), "x");
        // The fileset definitions are saved here so the finally block can undo the edit made
        // mid-test.
        string filesets = Path.Combine(server.DataDir, "filesets.json"), original = File.ReadAllText(filesets);
        int logStart = server.ReadLog().Length;
        // The app talks to the proxy, whose Before hook the test switches during the run.
        using var proxy = new Proxy(server.BaseUrl);
        // Dispose order: the app is disposed before the proxy, since it was declared later.
        await using var app = await SignInAsync(proxy.Url);
        try
        {
            await OpenAsync(app, "DEF34", "Approved");
            await app.SendAndWaitAsync("press " + MenuOf(app, victim), @"\[action sheet\]");
            // Deleting approved data shows an impact banner with a Confirm button instead of
            // deleting.
            await app.SendAndWaitAsync("Delete", @"This data has been approved[^=]*REQ-1041[^=]*\(Confirm\)");
            // Cancel leaves the file in place and says so.
            await app.SendAndWaitAsync("press Cancel", Settled("Nothing was deleted"));
            Assert.True(File.Exists(Remote("DEF34", victim)));

            // The acknowledgement fails on its way: the failure is shown and the banner is gone.
            proxy.Before = request => request.Url!.AbsolutePath.EndsWith("/acknowledgement") ? throw new IOException() : Task.CompletedTask;
            // With the hook throwing, the acknowledgement request is never forwarded and its
            // response is closed without the server's answer.
            await app.SendAndWaitAsync("press " + MenuOf(app, victim), @"\[action sheet\]");
            await app.SendAndWaitAsync("Delete", @"This data has been approved");
            // Send without waiting: it fills the Reason field before Confirm is pressed.
            app.Send("type Reason = clearing out an old extract");
            // The failed acknowledgement ends the attempt, and the banner must be gone afterwards.
            await app.SendAndWaitAsync("press Confirm", Settled("Could not delete this"));
            Assert.DoesNotContain("(Confirm)", Page(app));
            // Later requests pass through unchanged again.
            proxy.Before = null;
            Assert.True(File.Exists(Remote("DEF34", victim)));

            await app.SendAndWaitAsync("press " + MenuOf(app, victim), @"\[action sheet\]");
            await app.SendAndWaitAsync("Delete", @"This data has been approved");
            // "too short" has 9 characters, one below the minimum of 10.
            app.Send("type Reason = too short");
            await app.SendAndWaitAsync("press Confirm", "Please give a reason of at least 10 characters");

            // The requests change between the acknowledgement and the delete: the delete is refused as
            // stale, the banner shows the new state, and once confirmed again the delete is retried.
            int changed = 0;
            // Runs before each forwarded request; only the first delete request edits the data.
            proxy.Before = request =>
            {
                // Interlocked.Exchange returns 0 only once, so later deletes, including the retry,
                // see no further edit.
                if (request.Url!.AbsolutePath.EndsWith("/entries/delete") && Interlocked.Exchange(ref changed, 1) == 0)
                {
                    // Starts from the saved original each time, so the edit adds exactly one
                    // request to DEF34.
                    JsonArray all = JsonNode.Parse(original)!.AsArray();
                    // A new approved request changes DEF34's impact after the acknowledgement was
                    // sent, so the delete that follows is refused as stale.
                    all.Single(f => (string?)f!["id"] == "DEF34")!["affectedRequests"]!.AsArray().Add(new JsonObject { ["name"] = "REQ-2000", ["status"] = "Approved" });
                    File.WriteAllText(filesets, all.ToJsonString());
                }
                return Task.CompletedTask;
            };
            app.Send("type Reason = clearing out an old extract");
            // The refused delete brings the banner back, now naming the added request.
            await app.SendAndWaitAsync("press Confirm", @"This data has been approved[^=]*REQ-2000[^=]*\(Confirm\)");
            // The hook edited the data exactly once.
            Assert.Equal(1, changed);
            app.Send("type Reason = clearing out an old extract");
            // The second confirmation acknowledges the new state and the delete goes through.
            await app.SendAndWaitAsync("press Confirm", Settled($@"Deleted {Regex.Escape(victim)}"));
            Assert.False(File.Exists(Remote("DEF34", victim)));
            // Takes the batch id from this test's delete summary.
            string batch = Regex.Match(server.ReadLog()[logStart..], @"Batch (\S+) on DEF34: 0 added, 0 replaced, 0 folders created, 1 deleted").Groups[1].Value;
            // The same batch was acknowledged twice with the same reason: once before the stale
            // refusal and once after.
            Assert.Equal(2, Regex.Matches(server.ReadLog(), $"Batch {batch} on DEF34 acknowledged: clearing out an old extract").Count);
        }
        finally
        {
            // Restores the fileset definitions even if an assertion failed, so other tests see the
            // original impacts.
            File.WriteAllText(filesets, original);
        }

        await app.SendAndWaitAsync("press Back", "=== MainPage ===");
        await OpenAsync(app, "GHI56", "In use by active requests");
        await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
        // In-use data needs a reason and the fileset ID typed as confirmation.
        await app.SendAndWaitAsync(Local($"use-{_id}.txt", "u"), @"This data is in active use[^=]*REQ-1102[^=]*Type GHI56 to confirm");
        app.Send("type Reason = monthly prescribing update");
        // A partial ID is refused.
        app.Send("type Confirmation = GHI5");
        await app.SendAndWaitAsync("press Confirm", @"Type GHI56 to confirm\.");
        // The lower-case ID is accepted, so the ID check ignores case.
        app.Send("type Confirmation = ghi56");
        await app.SendAndWaitAsync("press Confirm", Settled("1 saved, 0 skipped, 0 failed"));
        Assert.True(File.Exists(Remote("GHI56", $"use-{_id}.txt")));

        // Over the limit nothing is sent at all.
        string huge = Path.Combine(_local.FullName, "huge.bin");
        // SetLength gives the file a size of 1100 MiB (1,153,433,600 bytes) without writing its
        // content.
        using (var stream = File.Create(huge))
            stream.SetLength(1100L * 1024 * 1024);
        await app.SendAndWaitAsync("press Back", "=== MainPage ===");
        await OpenAsync(app, "JKL78", "Editable");
        await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
        // The size check reports the shortfall before any transfer starts.
        await app.SendAndWaitAsync(huge, @"\[alert\] The transfer failed\.\r?\n1\.1 GB more does not fit in JKL78");
        await app.SendAndWaitAsync("", Settled("does not fit"));
        // No transfers request for that id appears in this test's part of the log.
        Assert.DoesNotContain("a1b2c3d4-0000-4000-8000-000000000004/transfers", server.ReadLog()[logStart..]);
    }

    [Fact]
    public async Task Progress_counts_bytes_and_cancel_keeps_what_was_saved()
    {
        // small holds 5 bytes; big holds 3,000,000 zero bytes.
        string small = Local($"small-{_id}.txt", "small"), big = Path.Combine(_local.FullName, $"big-{_id}.bin");
        File.WriteAllBytes(big, new byte[3_000_000]);
        int logStart = server.ReadLog().Length;
        // Never completed during the test, so every held request waits until finally.
        var held = new TaskCompletionSource();
        using var proxy = new Proxy(server.BaseUrl);
        // Every part after the first of a file waits, so the big file stops after its first MiB.
        proxy.Before = request => Regex.IsMatch(request.Url!.AbsolutePath, @"/chunks/[1-9]") ? held.Task : Task.CompletedTask;
        // The hook holds every chunk except number 0, so small completes and big stalls after its
        // first part.
        await using var app = await SignInAsync(proxy.Url);
        try
        {
            await OpenAsync(app, "ABC12", "Editable");
            await app.SendAndWaitAsync("press Add Files", @"\[file picker\]");
            // Waits until the second file is in progress and the overall bar is shown.
            string shown = await app.SendAndWaitAsync($"{small};{big}", $@"Transfers: 1 of 2 · big-{_id}\.bin 34%\r?\n\s*progress \d+ ?%");
            // Overall progress counts bytes: small's 5 plus big's first chunk of 1,048,576 over
            // 3,000,005 total is 34.95 %, rounded to 35.
            Assert.Equal(Math.Round(100.0 * (5 + 1048576) / (5 + 3_000_000)), double.Parse(Regex.Match(shown, @"progress (\d+)").Groups[1].Value));

            // Cancel asks before stopping.
            await app.SendAndWaitAsync("press Cancel", @"\[alert\] Cancel\r?\nStop now\?");
            // Answer 2 stops; the saved small file stays listed.
            await app.SendAndWaitAsync("2", Settled(@"Cancelled\. Files already saved remain in place\.[^=]*small-" + _id));
            Assert.DoesNotContain($"big-{_id}", Page(app));
            Assert.True(File.Exists(Remote("ABC12", $"small-{_id}.txt")));
            // The big file was never completed, so it does not exist on the server.
            Assert.False(File.Exists(Remote("ABC12", $"big-{_id}.bin")));
            // The batch summary counts only the small file.
            Assert.Matches("Batch [0-9a-f-]+ on ABC12: 1 added, 0 replaced, 0 folders created, 0 deleted, 0 failed", server.ReadLog()[logStart..]);
        }
        finally
        {
            // Releases the held chunk requests so their forwarding tasks can finish after the
            // test.
            held.TrySetResult();
        }
    }

    private static async Task<AppHost> SignInAsync(string url)
    {
        // Waits up to 60 seconds for the login page before signing in.
        var app = AppHost.StartConfigured(url);
        await app.WaitForAsync(@"=== LoginPage ===.*\(Sign In\)", 60);
        await app.SendAndWaitAsync("press Sign In", @"\[sign-in\]");
        // Answers the sign-in prompt with a user name; the Main page confirms the sign-in.
        await app.SendAndWaitAsync("alice", "=== MainPage ===");
        return app;
    }

    /// <summary>From the Main page: finds the fileset, selects it and opens its page.</summary>
    private static async Task OpenAsync(AppHost app, string id, string impact)
    {
        // Starts from an empty search so the typed ID is the whole query.
        app.Send("press Clear");
        await app.SendAndWaitAsync("type Search = " + id, $@"\] \[{id}\] ");
        await app.SendAndWaitAsync("select " + id, @"\(Manage Files\)\r?\n");
        // Waits for the fileset page header, its impact label and the Add Files button.
        await app.SendAndWaitAsync("press Manage Files", $@"=== FilesetPage · \[{id}\][^\n]*\n[^=]*{impact} · [^=]*\(Add Files\)\r?\n");
    }

    /// <summary>A fileset page free for the next change (not busy, not loading) that shows <paramref name="text"/>.</summary>
    private static string Settled(string text) => @"\(Add Files\)\r?\n[^=]*" + text;

    /// <summary>
    /// Text from the last "=== " page header to the end of Recent; Recent must contain such a
    /// header.
    /// </summary>
    private static string Page(AppHost app) => app.Recent[app.Recent.LastIndexOf("=== ", StringComparison.Ordinal)..];

    private static string MenuOf(AppHost app, string name)
        => Assert.Single(Regex.Matches(Page(app), $@"· {Regex.Escape(name)} ·[^\n]*\[(\d+)\] \(menu\)")).Groups[1].Value;

    /// <summary>
    /// Path of an entry inside the server's copy of a fileset, with any number of path parts.
    /// </summary>
    private string Remote(string fileset, params string[] path) => Path.Combine([server.DataDir, "filesets", fileset, .. path]);

    private string Local(string name, string text)
    {
        string path = Path.Combine(_local.FullName, name);
        // Creates parent folders for nested names such as "again/a.txt".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Passes the app's requests on to the server stand-in; <see cref="Before"/> may hold one or change the server's data first.</summary>
    private sealed class Proxy : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly HttpClient _forward = new();
        private readonly string _target;

        public Proxy(string target)
        {
            _target = target.TrimEnd('/');
            // Binding a listener to port 0 lets the system pick a free port; it is stopped right
            // away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Accept loop; once Dispose closes the listener, GetContextAsync throws and the loop
            // ends.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Each request runs on its own task, so a request held by Before does not
                    // block the others.
                    _ = Task.Run(() => ForwardAsync(context));
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Awaited before each request is forwarded; a pending task holds it, a throw skips
        /// forwarding.
        /// </summary>
        public Func<HttpListenerRequest, Task>? Before { get; set; }

        public void Dispose()
        {
            // Closing the listener ends the accept loop.
            _listener.Close();
            _forward.Dispose();
        }

        private async Task ForwardAsync(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                if (Before is { } before)
                    await before(request);
                // RawUrl keeps the path and query string, appended to the target's base address.
                using var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), _target + request.RawUrl);
                // The body is streamed on with its content type.
                if (request.HasEntityBody)
                {
                    message.Content = new StreamContent(request.InputStream);
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
                }
                // Authorization is the only other header passed on.
                if (request.Headers["Authorization"] is { } authorization)
                    message.Headers.TryAddWithoutValidation("Authorization", authorization);
                using HttpResponseMessage response = await _forward.SendAsync(message);
                // Status, content type and body of the server's answer are copied back to the app.
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                await response.Content.CopyToAsync(context.Response.OutputStream);
            }
            catch (Exception)
            {
                // The app gave up on the request, or the test is over.
            }
            finally
            {
                // The response is always closed so the app's request ends, even after a failure.
                try { context.Response.Close(); } catch (Exception) { }
            }
        }
    }
}

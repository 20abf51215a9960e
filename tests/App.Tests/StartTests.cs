/*
 * Drives the real app through the console host against the shared test server, sending typed
 * commands and waiting for text in the rendered page. The tests share one server fixture through
 * the collection, so a test that rewrites the update manifest has it restored from the copy read
 * at construction. A fresh temporary data folder starts at setup, while the configured and
 * signed-in starts skip ahead.
 */
using System.Net;
using Proxies.Tests;

namespace App.Tests;

/// <summary>Start, setup, sign-in, update banner, diagnostics and log, run from the console as a user would.</summary>
[Collection("app")]
public sealed class StartTests(DescServerFixture server) : IDisposable
{
    /// <summary>
    /// Read before any test can change it; Dispose writes it back so a manifest set by one test
    /// does not reach the next.
    /// </summary>
    private readonly string _manifest = File.ReadAllText(Path.Combine(server.DataDir, "DESC.Uploader.version.json"));

    public void Dispose() => File.WriteAllText(Path.Combine(server.DataDir, "DESC.Uploader.version.json"), _manifest);

    [Fact]
    public async Task Setup_refuses_bad_input_then_saves_the_reachable_server_and_goes_to_login()
    {
        string data = Directory.CreateTempSubdirectory("desc-app-").FullName;
        await using (var app = AppHost.Start(data, server.BaseUrl))
        {
            await app.WaitForAsync("=== SetupPage ===");
            // Each bad value gets its own Save, and the page shows the matching message before the
            // next value is typed.
            app.Send("type Client ID = not-a-guid");
            app.Send("type Endpoint address = http://127.0.0.1:5080");
            await app.SendAndWaitAsync("press Save", "Client ID must be a valid GUID");

            app.Send("type Client ID = 11111111-2222-3333-4444-555555555555");
            app.Send("type Endpoint address = http://exa mple");
            await app.SendAndWaitAsync("press Save", "Endpoint address must be a valid host name");

            // The status under the fields shows the failure, not the check in progress.
            app.Send("type Endpoint address = http://127.0.0.1:1");
            // Port 1 refuses connections; the pattern needs the failure line first, then the Save
            // button, then the status below it.
            await app.SendAndWaitAsync("press Save", @"\n\s+Cannot reach the server[^\n]*\n\s+\[\d+\] \(Save\)\n\s+Connectivity test failed");

            // A page in HTML at the API's address is a proxy or firewall, not DESC.
            using var html = new HttpListener();
            // A listener on the next port answers with an HTML page, as something other than the
            // API at that address would.
            int port = new Uri(server.BaseUrl).Port + 1;
            html.Prefixes.Add($"http://127.0.0.1:{port}/");
            html.Start();
            // Only the first request is served, with a text/html content type.
            _ = html.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.ContentType = "text/html";
                t.Result.Response.OutputStream.Write("<html>Blocked</html>"u8);
                t.Result.Response.Close();
            });
            app.Send($"type Endpoint address = http://127.0.0.1:{port}");
            await app.SendAndWaitAsync("press Save", "The server responded with an HTML page");

            app.Send("type Endpoint address = " + server.BaseUrl);
            // The reachable server is saved and the login page names its host.
            await app.SendAndWaitAsync("press Save", "=== LoginPage ===.*Sign in to 127.0.0.1");
        }

        // The settings survive a restart, so Login comes first.
        await using var again = AppHost.Start(data, server.BaseUrl);
        await again.WaitForAsync("=== LoginPage ===");
    }

    [Fact]
    public async Task Sign_in_cancelled_then_done_then_silent_at_the_next_start()
    {
        var app = AppHost.StartConfigured(server.BaseUrl);
        await using (app)
        {
            await app.WaitForAsync(@"=== LoginPage ===.*\(Sign In\)");
            await app.SendAndWaitAsync("press Sign In", @"\[sign-in\]");
            // An empty answer to the sign-in prompt cancels it, which offers Try Again.
            await app.SendAndWaitAsync("", @"\(Try Again\)");
            await app.SendAndWaitAsync("press Try Again", @"\[sign-in\]");
            await app.SendAndWaitAsync("alice", "=== MainPage ===");
        }

        // Restarting on the same data folder reaches the Main page with no prompt, so the sign-in
        // was kept.
        await using var again = AppHost.Start(app.DataDir, server.BaseUrl);
        await again.WaitForAsync("=== MainPage ===");
    }

    [Fact]
    public async Task Update_banner_shows_an_optional_release_with_the_runtime_warning_downloads_and_dismisses()
    {
        // The app reports 1.0.0, so 2.0.0 is newer; the runtime demand of 99.0 cannot be met,
        // which adds the warning line.
        server.WriteJson("DESC.Uploader.version.json", new { version = "2.0.0", notes = "Faster uploads.", isMandatory = false, requiredDotNet = "99.0" });
        await using var app = AppHost.Start(Directory.CreateTempSubdirectory("desc-app-").FullName, server.BaseUrl);
        await app.WaitForAsync(@"Version 2\.0\.0 is available — you have 1\.0\.0\.\n\s+Faster uploads\.\n\s+⚠ Needs \.NET 99\.0 or later.*\(✕\)");
        await app.SendAndWaitAsync("press Download", @"\[browser\] opens https://updates\.example/desc/DESC\.Uploader\.zip");
        // The negative lookahead checks that the setup page, up to its closing marker, no longer
        // holds the banner.
        await app.SendAndWaitAsync("press ✕", @"=== SetupPage ===\n(?![^=]*Version 2\.0\.0)[^=]*\n===");
    }

    [Fact]
    public async Task A_mandatory_update_cannot_be_dismissed_and_blocks_signing_in()
    {
        server.WriteJson("DESC.Uploader.version.json", new { version = "2.0.0", isMandatory = true });
        await using var app = AppHost.StartSignedIn(server.BaseUrl);
        string page = await app.WaitForAsync(@"=== LoginPage ===.*Update Required\n.*Version 2\.0\.0 is a required update.*===");
        Assert.Contains("Version 2.0.0 is required — you have 1.0.0. Update to continue.", page);
        Assert.DoesNotContain("(✕)", page);
        // Signing in leaves the Update Required text on screen, and the Main page never appears.
        await app.SendAndWaitAsync("press Sign In", "Update Required");
        Assert.DoesNotContain("MainPage", app.Recent);
    }

    [Fact]
    public async Task Diagnostics_show_an_error_copy_it_open_the_log_and_reset_closes_the_app()
    {
        await using var app = AppHost.Start(Directory.CreateTempSubdirectory("desc-app-").FullName, server.BaseUrl);
        await app.WaitForAsync("=== SetupPage ===");
        app.Send("type Client ID = 11111111-2222-3333-4444-555555555555");
        app.Send("type Endpoint address = http://127.0.0.1:1");
        await app.SendAndWaitAsync("press Save", @"Connectivity test failed\n.*\[System\.Exception\]\n\s+Cannot reach the server");
        await app.SendAndWaitAsync("press Copy Details", @"\[clipboard\] =+\n.*Cannot reach the server");

        string opened = await app.SendAndWaitAsync("press Open Log", @"\[open\] \S+");
        // The printed path follows the "[open] " prefix, which is sliced off before the log is
        // read.
        string log = File.ReadAllText(opened["[open] ".Length..]);
        Assert.Contains("Connectivity test (TCP ping) failed.", log);

        app.Send("press Reset Settings");
        await app.WaitForAsync(@"\[alert\] Reset Settings");
        // "1" picks the alert's first choice; the app then closes, exits with 0 and leaves an
        // empty preferences object.
        await app.SendAndWaitAsync("1", "the app has closed");
        Assert.Equal(0, await app.WaitForExitAsync());
        Assert.Equal("{}", File.ReadAllText(Path.Combine(app.DataDir, "preferences.json")));
    }

    [Fact]
    public async Task A_second_start_exits_while_the_first_runs()
    {
        await using var first = AppHost.StartConfigured(server.BaseUrl);
        await first.WaitForAsync("=== LoginPage ===");
        await using var second = AppHost.StartConfigured(server.BaseUrl);
        // The second instance exits with 0 and renders no page while the first holds the login
        // page.
        Assert.Equal(0, await second.WaitForExitAsync());
        Assert.DoesNotContain("===", second.Recent);
    }
}

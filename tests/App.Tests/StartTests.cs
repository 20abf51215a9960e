using Proxies.Tests;

namespace App.Tests;

/// <summary>Jobs 1 to 3: start, setup and sign-in, run from the console as a user would.</summary>
[Collection("app")]
public sealed class StartTests(DescServerFixture server)
{
    [Fact]
    public async Task Setup_refuses_bad_input_then_saves_the_reachable_server_and_goes_to_login()
    {
        string data = Directory.CreateTempSubdirectory("desc-app-").FullName;
        await using (var app = AppHost.Start(data, server.BaseUrl))
        {
            await app.WaitForAsync("=== SetupPage ===");
            app.Send("type Client ID = not-a-guid");
            app.Send("type Endpoint address = http://127.0.0.1:5080");
            await app.SendAndWaitAsync("press Save", "Client ID must be a valid GUID");

            app.Send("type Client ID = 11111111-2222-3333-4444-555555555555");
            app.Send("type Endpoint address = http://exa mple");
            await app.SendAndWaitAsync("press Save", "Endpoint address must be a valid host name");

            app.Send("type Endpoint address = http://127.0.0.1:1");
            await app.SendAndWaitAsync("press Save", "Connectivity test failed.*Cannot reach the server");

            app.Send("type Endpoint address = " + server.BaseUrl);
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
            await app.SendAndWaitAsync("", @"\(Try Again\)");
            await app.SendAndWaitAsync("press Try Again", @"\[sign-in\]");
            await app.SendAndWaitAsync("alice", "=== MainPage ===");
        }

        await using var again = AppHost.Start(app.DataDir, server.BaseUrl);
        await again.WaitForAsync("=== MainPage ===");
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Proxies.Tests;

/// <summary>
/// Starts the DESC server stand-in (stubs/DescServer, built with this project) as a child process
/// on a free 127.0.0.1 port with a fresh data folder, signs in alice, and stops it on dispose.
/// Override <see cref="Seed"/> to write data files before it starts; <see cref="WriteJson"/>
/// changes them while it runs, since it reads them on each request.
/// </summary>
public class DescServerFixture : IAsyncLifetime
{
    private readonly StringBuilder _output = new();
    private Process? _server;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("desc-data-").FullName;
    public string BaseUrl { get; private set; } = string.Empty;
    public string Token { get; private set; } = string.Empty;
    /// <summary>Carries alice's bearer token.</summary>
    public HttpClient Http { get; private set; } = null!;

    /// <summary>Called before the server starts; seed files missing from <see cref="DataDir"/> are copied in after it.</summary>
    protected virtual void Seed()
    {
    }

    public void WriteJson(string name, object value)
        => File.WriteAllText(Path.Combine(DataDir, name), JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    public string ReadLog()
    {
        using var stream = new FileStream(Path.Combine(DataDir, "server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public HttpClient CreateClient(string token) => new(new BearerHandler(token) { InnerHandler = new HttpClientHandler() });

    public async Task<string> SignInAsync(string name)
    {
        using var plain = new HttpClient();
        using var response = await plain.PostAsJsonAsync(BaseUrl + "signin", new { name });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }

    public async Task InitializeAsync()
    {
        Seed();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        var dll = typeof(DescServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "DescServerDll").Value!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { dll, "--urls", BaseUrl.TrimEnd('/'), "--data", DataDir })
            start.ArgumentList.Add(argument);
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _server.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            if (_server.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The DESC stand-in did not start:\n" + _output);
            try
            {
                Token = await SignInAsync("alice");
                break;
            }
            catch (HttpRequestException e) when (e.StatusCode is null)
            {
                // Not listening yet.
            }
        }
        Http = CreateClient(Token);
    }

    public Task DisposeAsync()
    {
        Http?.Dispose();
        if (_server is { HasExited: false })
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }
        _server?.Dispose();
        try
        {
            Directory.Delete(DataDir, recursive: true);
        }
        catch (IOException)
        {
        }
        return Task.CompletedTask;
    }
}

/// <summary>Adds <c>Authorization: Bearer &lt;token&gt;</c> to every request, as the app's pipeline does.</summary>
public sealed class BearerHandler(string token) : DelegatingHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return base.SendAsync(request, cancellationToken);
    }
}

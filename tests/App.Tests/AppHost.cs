using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Tests;

/// <summary>
/// The app as a user runs it: the console host (the Windows platform stand-in) started as its own
/// process through its own start path, driven by typed lines and read from what it prints.
/// </summary>
public sealed class AppHost : IAsyncDisposable
{
    private readonly StringBuilder _output = new();
    private readonly Process _process;
    private int _mark;
    private bool _disposed;

    private AppHost(Process process) => _process = process;

    public string DataDir { get; private init; } = string.Empty;

    /// <summary>Everything printed since the last <see cref="Mark"/>.</summary>
    public string Recent { get { lock (_output) return _output.ToString(_mark, _output.Length - _mark); } }

    /// <summary>Starts the app with the app data kept in <paramref name="dataDir"/>, its update address routed to <paramref name="serverUrl"/>.</summary>
    public static AppHost Start(string dataDir, string serverUrl)
    {
        string dll = typeof(AppHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConsoleHostDll").Value!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { dll, "--data", dataDir, "--server", serverUrl.TrimEnd('/') })
            start.ArgumentList.Add(argument);
        var host = new AppHost(Process.Start(start)!) { DataDir = dataDir };
        host._process.OutputDataReceived += (_, e) => host.Append(e.Data);
        host._process.ErrorDataReceived += (_, e) => host.Append(e.Data);
        host._process.BeginOutputReadLine();
        host._process.BeginErrorReadLine();
        return host;
    }

    /// <summary>Starts with a fresh data folder that already holds the connection settings for <paramref name="serverUrl"/>.</summary>
    public static AppHost StartConfigured(string serverUrl) => Start(ConfiguredDataDir(serverUrl), serverUrl);

    /// <summary>Starts configured, with <paramref name="user"/> remembered as signed in, so silent sign-in opens the Main page.</summary>
    public static AppHost StartSignedIn(string serverUrl, string user = "alice")
    {
        string data = ConfiguredDataDir(serverUrl);
        Directory.CreateDirectory(Path.Combine(data, "AppData"));
        File.WriteAllText(Path.Combine(data, "AppData", "signed-in-account.json"), $"\"{user}\"");
        return Start(data, serverUrl);
    }

    /// <summary>A fresh data folder whose preferences hold the connection settings for <paramref name="serverUrl"/>.</summary>
    private static string ConfiguredDataDir(string serverUrl)
    {
        string data = Directory.CreateTempSubdirectory("desc-app-").FullName;
        File.WriteAllText(Path.Combine(data, "preferences.json"),
            $$"""{"ClientId":"11111111-2222-3333-4444-555555555555","EndpointAddress":"{{serverUrl}}"}""");
        return data;
    }

    /// <summary>Forgets what was printed so far; waits look only at what comes after.</summary>
    public void Mark()
    {
        lock (_output)
            _mark = _output.Length;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Sends a line, then waits for <paramref name="pattern"/> in what follows.</summary>
    public Task<string> SendAndWaitAsync(string line, string pattern, int seconds = 20)
    {
        Mark();
        Send(line);
        return WaitForAsync(pattern, seconds);
    }

    /// <summary>Waits until <paramref name="pattern"/> appears after the mark; returns the match.</summary>
    public async Task<string> WaitForAsync(string pattern, int seconds = 20)
    {
        var regex = new Regex(pattern, RegexOptions.Singleline);
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            if (regex.Match(Recent) is { Success: true } match)
                return match.Value;
            if (_process.HasExited)
                break;
        }
        throw new TimeoutException($"'{pattern}' did not appear. The app printed:\n{Recent}");
    }

    /// <summary>The number the last printed page gives the element whose line contains <paramref name="text"/>.</summary>
    public string NumberOf(string text)
    {
        string page = Recent;
        int start = page.LastIndexOf("=== ", StringComparison.Ordinal);
        var line = page[Math.Max(0, start)..].Split('\n').Last(l => l.Contains(text, StringComparison.Ordinal));
        return Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
    }

    public async Task<int> WaitForExitAsync(int seconds = 20)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (!_process.HasExited)
        {
            Send("quit");
            try
            {
                await WaitForExitAsync(10);
            }
            catch (OperationCanceledException)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        _process.Dispose();
    }

    private void Append(string? line)
    {
        lock (_output)
            _output.AppendLine(line);
    }
}

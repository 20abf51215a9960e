using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Framework.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics;

namespace Mivatix.DESC.Client;

public partial class SetupViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IErrorHandler _errorHandler;
    private readonly ILogger _logger;

    private const string ReachabilityProbePath = "api/upload/whoami";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string? ClientId { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string? EndpointAddress { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationError))]
    public partial string? ValidationError { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnectivityStatus))]
    public partial string? ConnectivityStatus { get; set; }

    [ObservableProperty]
    public partial Color? ConnectivityStatusColor { get; set; } = Colors.Gray;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsBusy { get; set; }

    public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);
    public bool HasConnectivityStatus => !string.IsNullOrEmpty(ConnectivityStatus);

    public SetupViewModel(
        ISettingsService settings,
        IErrorHandler errorHandler,
        ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _errorHandler = errorHandler;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// SaveAsync and Validate use the null-forgiving operator on ClientId and EndpointAddress,
    /// which depends on this check running first.
    /// </summary>
    private bool CanSave() => !IsBusy
        && !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(EndpointAddress);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Clears the previous error before validating, so a later success leaves no stale message.
        ValidationError = null;

        if (!Validate(out var validationError))
        {
            ValidationError = validationError;
            return;
        }

        var endpointAddress = EndpointAddress!.Trim();
        // Normalise: bare “host:port” strings (e.g. from Azure / reverse proxies without
        // a scheme) are treated as HTTPS automatically.
        var normalized = endpointAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         endpointAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(endpointAddress)
            : new Uri("https://" + endpointAddress);

        // While busy, CanSave is false, so a second Save can't start mid-probe. The finally block
        // always resets it.
        IsBusy = true;
        try
        {
            ConnectivityStatus = "Checking connectivity…";
            // A missing resource key throws here and ends in the catch below, which only logs.
            ConnectivityStatusColor = (Color)Application.Current!.Resources["BrandMid"];

            var probe = await TestConnectivityAsync(normalized);

            // The result is shown either way, in the danger colour when the server was not reached.
            ConnectivityStatus = probe.Message;
            ConnectivityStatusColor = probe.IsSuccess
                ? (Color)Application.Current!.Resources["BrandPrimary"]
                : (Color)Application.Current!.Resources["DangerText"];

            // On failure, the settings are not saved and there is no navigation. The probe has
            // already reported its own error, and this reports it again with the user message.
            if (!probe.IsSuccess)
            {
                await _errorHandler.HandleAsync(
                    new Exception(probe.Message),
                    "Connectivity test failed", throwException: false);
                return;
            }

            // Settings are persisted only after a successful probe.
            _settings.Save(ClientId!.Trim(), normalized);

            if (Application.Current is App app)
                await app.NavigateToLoginAsync();
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged only and not shown to the user.
            _logger.LogError(ex, "Error testing connectivity.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool Validate(out string? error)
    {
        // Surrounding whitespace is ignored. Guid.TryParse also accepts forms without hyphens or
        // with braces.
        if (!Guid.TryParse(ClientId!.Trim(), out _))
        {
            error = "Client ID must be a valid GUID (e.g. xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).";
            return false;
        }

        var address = EndpointAddress!.Trim();
        // Accept bare “host:port” / “host” inputs without a scheme (e.g. self-hosted server
        // behind Azure or a reverse proxy) — prepend HTTPS automatically.
        var normalised = address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? address
            : "https://" + address;
        // Rejects input that parses but has no host, as well as input that doesn't parse as an
        // absolute URI.
        if (!Uri.TryCreate(normalised, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Host))
        {
            error = "Endpoint address must be a valid host name (e.g. your-api.example.com).";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Outcome of a <see cref="TestConnectivityAsync"/> run: whether the server was reached and
    /// the message to show the user.
    /// </summary>
    private readonly record struct ConnectivityProbeResult(bool IsSuccess, string Message);

    /// <summary>
    /// Runs two stages: a TCP connect, then an HTTP GET. Each failing stage reports to the error
    /// handler itself and returns a user message instead of throwing.
    /// </summary>
    private async Task<ConnectivityProbeResult> TestConnectivityAsync(Uri uri)
    {
        // 1) TCP ping: a bare socket test first — completely independent of any HTTP stack or
        //    the API itself. When a proxy is configured for the address the TCP dial goes to the
        //    *proxy* host/port instead (that's the actual reachability the device has). Otherwise
        //    it goes to the API host/port directly.
        var proxy = WebRequest.DefaultWebProxy?.GetProxy(uri);
        // When no proxy applies, GetProxy gives back the destination itself. The host comparison
        // then falls through to a direct dial.
        var tcpHost = proxy is not null && proxy.Host != uri.Host ? proxy.Host : uri.Host;
        // The port comes from the URI, so an https address without a port is dialled on 443.
        var tcpPort = proxy is not null && proxy.Host != uri.Host ? proxy.Port : uri.Port;

        try
        {
            using var tcp = new TcpClient();
            // A 5-second connect timeout. Cancellation is caught below like any other failure.
            using var tcpCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            await tcp.ConnectAsync(tcpHost, tcpPort, tcpCts.Token);
        }
        catch (Exception ex)
        {
            // The message names the proxy whenever the dialled host differs from the server host.
            var target = tcpHost == uri.Host ? "the server" : $"the configured proxy ({tcpHost})";
            _logger.LogWarning(ex, "TCP connectivity test to {Target} failed.", target);

            await _errorHandler.HandleAsync(
                ex,
                "Connectivity test (TCP ping) failed.",
                throwException: false);

            return new ConnectivityProbeResult(
                IsSuccess: false,
                $"Cannot reach {target}. Check the address and your network connection.");
        }

        // 2) HTTP GET against the configured address, using the default handler (and so the
        //    system proxy settings).
        var probeUri = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + ReachabilityProbePath);

        try
        {
            // Redirects are not followed, so a 3xx response is judged as received.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
            };
            using var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");

            // One 30-second budget covers both the headers and the body read below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Reading headers first lets a 401/403 be decided without downloading the body.
            using var response = await client.GetAsync(probeUri, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            // An auth response (401/403) still proves the address is a live API
            // endpoint serving the expected protocol — transport and path are correct ✅
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new ConnectivityProbeResult(true, "Connection successful.");
            }

            // Every status other than 401/403 reaches this point, including 404 or 500. Only HTML
            // detection turns it into a failure.
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            var contentType = response.Content.Headers.ContentType?.MediaType;

            // Corporate proxies / firewalls typically block external requests with an HTML page.
            // Treat an HTML response on the API endpoint as connectivity failure ❌
            if (string.Equals(contentType, "text/html", StringComparison.OrdinalIgnoreCase) ||
                body.StartsWith('<') ||
                body.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("<html", StringComparison.OrdinalIgnoreCase))
            {
                // The whole body is logged at warning level.
                _logger.LogWarning("HTML Response: \n\n{BodyContent}", body);

                await _errorHandler.HandleAsync(
                    new Exception(contentType ?? "text/html"),
                    "Connectivity test (HTML at API endpoint) failed.",
                    throwException: false);

                return new ConnectivityProbeResult(
                    IsSuccess: false,
                    "The server responded with an HTML page. A firewall or proxy may be intercepting the connection.");
            }

            return new ConnectivityProbeResult(IsSuccess: true, "Connection successful.");
        }
        catch (HttpRequestException httpEx)
        {
            // Covers DNS, TLS and protocol errors that occur after the TCP connect worked.
            await _errorHandler.HandleAsync(httpEx, "Connectivity test TCP ping succeeded but HTTP failed.", throwException: false);

            return new ConnectivityProbeResult(
                IsSuccess: false,
                "The server is reachable but the HTTP request failed. Verify the endpoint address.");
        }
        catch (Exception ex)
        {
            // The 30-second timeout arrives here as a cancellation, not as an
            // HttpRequestException.
            await _errorHandler.HandleAsync(ex, "Connectivity test did not complete.", throwException: false);

            return new ConnectivityProbeResult(
                IsSuccess: false,
                "Could not complete the connectivity check.");
        }
    }
}

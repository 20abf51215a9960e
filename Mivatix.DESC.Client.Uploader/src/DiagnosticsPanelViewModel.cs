using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Framework.Logging;

namespace Mivatix.DESC.Client;

/// <summary>
/// View model for the error diagnostics panel. Shows a short, friendly error along with
/// diagnostic details that can be copied to the clipboard, the log file opened or settings reset.
/// </summary>
public partial class DiagnosticsPanelViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IAuthService _auth;
    private readonly ILogger _logger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorTitle { get; set; }

    [ObservableProperty]
    public partial string? ErrorDetail { get; set; }

    /// <summary>
    /// HasInfo and DiagnosticText are computed from Info, so they are notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    [NotifyPropertyChangedFor(nameof(DiagnosticText))]
    public partial DiagnosticInfo? Info { get; set; }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    public bool HasError => !string.IsNullOrEmpty(ErrorTitle);

    public bool HasInfo => Info != null;

    public string? DiagnosticText => Info?.ToString();

    /// <summary>
    /// Empty when the assembly has no informational version attribute.
    /// </summary>
    public string AppVersion => GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;

    public DiagnosticsPanelViewModel(ISettingsService settings, IAuthService auth, ILoggerFactory loggerFactory)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory))).CreateLogger(GetType());
    }

    /// <summary>
    /// Shows the panel with a short error title, a more detailed message and optional diagnostics information.
    /// </summary>
    public void Open(string? title = null, string? detail = null, DiagnosticInfo? info = null)
    {
        // Every call replaces all three values, so omitted arguments clear whatever an earlier
        // call showed.
        ErrorTitle = title;
        ErrorDetail = detail;
        Info = info;
        IsOpen = true;
    }

    /// <summary>
    /// Closes the panel.
    /// </summary>
    [RelayCommand]
    public void Close()
    {
        IsOpen = false;
    }

    /// <summary>
    /// Copies all diagnostics information to the clipboard.
    /// </summary>
    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        if (DiagnosticText == null)
        {
            return;
        }
        await Clipboard.Default.SetTextAsync(DiagnosticText);
    }

    /// <summary>
    /// Opens the log file with the operating system default application.
    /// </summary>
    [RelayCommand]
    private void OpenLogFile()
    {
        var filePath = LogServiceHelper.LogFilePath;
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Log file '{FilePath}' does not exist.", filePath);
            return;
        }
        // UseShellExecute must be true to open the file in its default application; .NET defaults
        // it to false.
        var psi = new ProcessStartInfo(filePath)
        {
            UseShellExecute = true
        };
        // The process handle is disposed at once; the client never waits for the viewer, and a
        // null result is tolerated.
        using (Process.Start(psi)) { }
    }

    /// <summary>
    /// Resets all settings and closes the application.
    /// </summary>
    [RelayCommand]
    private async Task ResetAsync()
    {
        // Awaiting a null Task would throw, so with no current window or page the dialog is
        // skipped and the result counts as cancelled.
        var confirmed = await (Application.Current?.Windows.FirstOrDefault()?.Page?.DisplayAlertAsync(
            "Reset Settings",
            "This will clear all saved settings and close the application. Continue?",
            "Reset & Close",
            "Cancel") ?? Task.FromResult(false));
        if (!confirmed)
        {
            return;
        }
        // A failed sign-out is only logged, so the settings are still cleared and the app still
        // quits.
        try
        {
            await _auth.SignOutAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear the saved sign-in during reset.");
        }
        _settings.Clear();
        Application.Current?.Quit();
    }
}

using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Framework.Logging;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

/// <summary>
/// Drives the in-app update notification banner. Shown when a newer release of the app is
/// available; offers a link to download it. A <em>mandatory</em> update can't be dismissed.
/// </summary>
public partial class UpdateBannerViewModel : ObservableObject
{
    private readonly ILogger _logger;

    /// <summary>
    /// This default link is used until Show replaces it, so Download works even before any release
    /// is shown.
    /// </summary>
    private string _downloadUrl = "https://downloads.example/desc/DESC.Uploader.zip";

    /// <summary>Initialises the view-model; the banner starts hidden until <see cref="Show"/> is called.</summary>
    public UpdateBannerViewModel(ILoggerFactory loggerFactory)
    {
        // Fails fast at construction rather than when the first log is written.
        _logger = loggerFactory?.CreateLogger(GetType())
            ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    /// <summary>The update message shown ("Version 2.0.0 is available — you have 1.0.0").</summary>
    [ObservableProperty]
    public partial string? Message { get; set; }

    /// <summary>The release's "what's new" notes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotes))]
    public partial string? Notes { get; set; }

    /// <summary>When true the update is marked mandatory and the banner can't be dismissed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDismiss))]
    public partial bool IsMandatory { get; set; }

    /// <summary>Shown when the device's .NET runtime is too old for this release (the user has to
    /// install the runtime first). Null when .NET is fine.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDotNetWarning))]
    public partial string? DotNetWarning { get; set; }

    /// <summary>True when there are release notes to show.</summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>True when there's a .NET-mismatch warning to show alongside the normal update message.</summary>
    public bool HasDotNetWarning => !string.IsNullOrEmpty(DotNetWarning);

    /// <summary>Optional updates can be dismissed; mandatory ones can't.</summary>
    public bool CanDismiss => !IsMandatory;

    /// <summary>Reveals the banner for the given release.</summary>
    public void Show(UpdateInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        _downloadUrl = info.DownloadUrl ?? _downloadUrl;

        // Mandatory releases get wording that demands the update. Optional releases only announce
        // it.
        Message = info.IsMandatory
            ? $"Version {info.LatestVersion} is required — you have {info.CurrentVersion}. Update to continue."
            : $"Version {info.LatestVersion} is available — you have {info.CurrentVersion}.";

        Notes = info.Notes;
        IsMandatory = info.IsMandatory;
        // Setting null on a sufficient runtime clears any warning left from an earlier Show call.
        DotNetWarning = info.IsDotNetSufficient
            ? null
            : $"⚠ Needs .NET {info.RequiredDotNet} or later — you have .NET {info.RunningDotNet}. Install the .NET Desktop Runtime before updating.";

        // Set last, so the banner appears with its text, notes and warning already filled in.
        IsVisible = true;
    }

    /// <summary>Opens the download link in the system browser.</summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        try
        {
            // Any failure to open the browser is logged only. The banner stays as it is, and the
            // user gets no error.
            await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(_downloadUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open the update download URL '{Url}'.", _downloadUrl);
        }
    }

    /// <summary>Hides the banner.</summary>
    [RelayCommand]
    private void Dismiss() => IsVisible = false;
}

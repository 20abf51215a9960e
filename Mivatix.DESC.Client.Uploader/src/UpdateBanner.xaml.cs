namespace Mivatix.DESC.Client;

/// <summary>
/// Banner that announces an available update, with optional release notes and warning.
/// Tap Download to start the download.
/// </summary>
public partial class UpdateBanner : ContentView
{
    /// <summary>
    /// Sets no BindingContext, so every binding, even IsVisible, uses the inherited one.
    /// </summary>
    public UpdateBanner() => InitializeComponent();
}

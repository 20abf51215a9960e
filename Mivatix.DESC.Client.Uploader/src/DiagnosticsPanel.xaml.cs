namespace Mivatix.DESC.Client;

/// <summary>
/// Overlay that shows an error with its diagnostic details, and offers to copy them, open the log
/// or reset the settings. The page sets a <see cref="DiagnosticsPanelViewModel"/> as its context.
/// </summary>
public partial class DiagnosticsPanel : ContentView
{
    public DiagnosticsPanel() => InitializeComponent();

    /// <summary>The text of the title-bar link that opens the panel.</summary>
    public string DiagDisplayName => "Diagnostics";
}

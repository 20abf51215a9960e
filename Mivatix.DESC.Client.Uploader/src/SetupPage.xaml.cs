/*
 * Code-behind for a MAUI setup page that binds three injected view models to the page and two
 * named child elements, and opens the diagnostics panel on taps of a trigger element.
 */
using Microsoft.Extensions.Logging;


namespace Mivatix.DESC.Client
{
    /// <summary>XAML class for /Views/SetupPage.xaml</summary>
    public partial class SetupPage : global::Microsoft.Maui.Controls.ContentPage
    {
        
        private readonly global::Microsoft.Extensions.Logging.ILogger _logger;


        public SetupPage(SetupViewModel vm, DiagnosticsPanelViewModel panelVm, UpdateBannerViewModel updateVm, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger(GetType());
            
            
            
            // This must run first, since the named elements DiagPanel, UpdateBanner and
            // DiagTriggerButton are only set once the XAML loads.
            this.InitializeComponent();
            this.BindingContext = vm;
            DiagPanel.BindingContext = panelVm;
            UpdateBanner.BindingContext = updateVm;
            var diagTrigger = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
            diagTrigger.Tapped += (_, _) => panelVm.Open();
            DiagTriggerButton.GestureRecognizers.Add(diagTrigger);
        }
    }
}

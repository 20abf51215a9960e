/*
 * Code-behind for a MAUI content view whose constructor only loads its XAML-defined layout.
 */
namespace Mivatix.DESC.Client
{
    
    /// <summary>XAML class for /Views/MaintenanceIndicator.xaml</summary>
    public partial class MaintenanceIndicator : global::Microsoft.Maui.Controls.ContentView
    {
        
        public MaintenanceIndicator()
        {
            this.InitializeComponent();
        }
    }
}

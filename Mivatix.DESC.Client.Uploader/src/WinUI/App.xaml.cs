using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using Microsoft.UI.Xaml;

namespace Mivatix.DESC.Client.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
   /// <summary>
   /// Initializes the singleton application object.  This is the first line of authored code
   /// executed, and as such is the logical equivalent of main() or WinMain().
   /// </summary>
   public App()
   {
      InitializeComponent();
      UnhandledException += OnWinUIUnhandledException;
   }

   protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

   private void OnWinUIUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
   {
      // Marking the exception handled keeps the app running after any unhandled XAML exception.
      e.Handled = true;

      // Fire-and-forget.
      IErrorHandler handler = IPlatformApplication.Current?.Services.GetService<IErrorHandler>();
      // Not awaited, so the UI thread returns at once. With no registered handler, the exception
      // is only marked handled.
      handler?.HandleUnhandledAsync(e.Exception, "Unhandled exception.");
   }
}

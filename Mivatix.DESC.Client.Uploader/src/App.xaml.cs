#if WINDOWS
using Mivatix.DESC.Client.Platforms.Windows;
#endif
using Mivatix.DESC.Client.Proxies.Upload;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;

namespace Mivatix.DESC.Client;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the mutex object, and the ownership it holds, stays alive for the
    /// whole process and a second copy keeps seeing it as taken.
    /// </summary>
    static System.Threading.Mutex? _mutex;

    private readonly ISettingsService _settings;
    private readonly IAuthService _auth;
    private readonly IErrorHandler _errorHandler;
    private readonly IUpdateService _updateService;
    private readonly UpdateBannerViewModel _updateBanner;
    private readonly ILogger _logger;

    // Background update check task (started early, awaited when needed)
    private Task<UpdateInfo?>? _updateCheck;
    
    // Only try silent sign-in once per session
    private bool _silentSignInAttempted;

    public App(
        ISettingsService settings,
        IAuthService auth,
        IErrorHandler errorHandler,
        IUpdateService updateService,
        UpdateBannerViewModel updateBanner,
        ILoggerFactory loggerFactory,
        DiagnosticsPanelViewModel diagnosticsVm)
    {
        // The mutex name is fixed, so every running copy of this app contends for the same one;
        // with initiallyOwned true, the first process holds it from creation.
        _mutex = new System.Threading.Mutex(
            initiallyOwned: true,
            "Mivatix.DESC.Client.Uploader:SingleInstance",
            out bool createdNew);
        // A second copy brings the running one to the front and exits before InitializeComponent
        // and before any handler or event hook is registered.
        if (!createdNew)
        {
#if WINDOWS
            Mivatix.DESC.Client.Platforms.Windows.NativeMethods.BringExistingInstanceToFront();
#endif
            Environment.Exit(0);
        }
        
        this.InitializeComponent();

        // Ensure we have every required dependency
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _errorHandler = errorHandler ?? throw new ArgumentNullException(nameof(errorHandler));
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _updateBanner = updateBanner ?? throw new ArgumentNullException(nameof(updateBanner));
        _logger = loggerFactory?.CreateLogger(GetType()) ??
                  throw new ArgumentNullException(nameof(loggerFactory));

#if WINDOWS
        // Dim the title bar while the diagnostics panel is open; restore it once the
        // panel has closed (after the fade-out transition).
        diagnosticsVm.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(DiagnosticsPanelViewModel.IsOpen)) return;
            if (diagnosticsVm.IsOpen)
                WindowStyleHelper.SetTitleBarDimmed(true);
            else
            {
                await Task.Delay(180);
                WindowStyleHelper.SetTitleBarDimmed(false);
            }
        };

        // Apply the content style and the custom title bar to each native window.
        Microsoft.Maui.Handlers.WindowHandler.Mapper.AppendToMapping(
            "ContentWindowStyle",
            (handler, _) =>
            {
                var nativeWindow = handler.PlatformView;
                if (nativeWindow is null) return;
                WindowStyleHelper.ApplyContentStyle(nativeWindow);
                WindowStyleHelper.SetUpTitleBar(nativeWindow);
            });

        Microsoft.Maui.Handlers.WindowHandler.Mapper.AppendToMapping(
            "Content",
            (handler, _) =>
            {
                var nativeWindow = handler.PlatformView;
                if (nativeWindow is not null)
                    WindowStyleHelper.InjectBadgeOverlay(nativeWindow);
            });
#endif

        HookUnhandledExceptions();
    }

    /// <summary>
    /// Creates the main window with cross-platform size settings.
    /// </summary>
    protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? state)
    {
        // Fixed-size window, centred on the primary display.
        var display = DeviceDisplay.MainDisplayInfo;
        // Display sizes are in physical pixels, while window Width/Height/X/Y are
        // device-independent units. Example: 1920 px at density 1.5 gives 1280, so X = (1280 -
        // 800) / 2 = 240.
        double screenWidthDip = display.Width / display.Density;
        double screenHeightDip = display.Height / display.Density;

        return new Microsoft.Maui.Controls.Window(new ContentPage())
        {
            Title = "DESC Uploader",
            Width = 800,
            Height = 600,
            IsMaximizable = false,
            IsMinimizable = false,
            X = (screenWidthDip - 800) / 2,
            Y = (screenHeightDip - 600) / 2
        };
    }

    /// <summary>
    /// Called once after the page is created; performs updates and auth then shows UI.
    /// </summary>
    protected override async void OnStart()
    {
        base.OnStart();

        // Kick off the network round-trip immediately so it overlaps with the rest of
        // startup (auth, page navigation). Result is exposed via WaitForUpdateCheckAsync.
        _updateCheck = RunUpdateCheckAsync();

        Page nextPage;

        // OnStart is async void, so an exception escaping here would go unhandled; the catch
        // ensures some page is always shown.
        try
        {
            nextPage = await DetermineNextPageAsync();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Critical startup failure.");
            nextPage = BuildFallbackPage(ex);
        }

        await SetPageOnMainThreadAsync(nextPage);
    }

    private async Task<UpdateInfo?> RunUpdateCheckAsync()
    {
        try
        {
            var info = await _updateService.CheckForUpdateAsync();
            if (info is not null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    _updateBanner.Show(info);
#if WINDOWS
                    WindowStyleHelper.SetUpdateAvailable();
#endif
                });
            }
            return info;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed.");
            return null;
        }
    }

    /// <summary>
    /// Await the background update check. Returns once UpdateService has fetched (or
    /// failed to fetch) the server's answer.
    /// </summary>
    internal Task<UpdateInfo?> WaitForUpdateCheckAsync(CancellationToken ct = default)
        => _updateCheck?.WaitAsync(ct) ?? Task.FromResult<UpdateInfo?>(null);

    /// <summary>
    /// Silent token refresh — returns true if the user is still signed in.
    /// </summary>
    internal Task<bool> TrySilentSignInAsync(CancellationToken ct = default)
    {
        // Only the first call reaches the auth service. Later calls return false even if that
        // first attempt succeeded.
        if (_silentSignInAttempted)
            return Task.FromResult(false);

        _silentSignInAttempted = true;
        return _auth.TrySignInSilentlyAsync(ct);
    }

    internal async Task NavigateToLoginAsync()
    {
        var services = Handler.MauiContext.Services;

        // Resolved on the main thread so the page's UI objects are created there.
        var loginPage = await MainThread.InvokeOnMainThreadAsync(() =>
            services.GetRequiredService<LoginPage>());

        await SetPageOnMainThreadAsync(loginPage);
    }

    /// <summary>
    /// Acquires an access token, then resolves the MainPage from DI and shows it.
    /// </summary>
    internal async Task BootstrapAsync(CancellationToken ct = default)
    {
        // Runs before MainPage is resolved, so if token acquisition throws, the current page stays
        // in place.
        await _auth.GetAccessTokenAsync(ct);

        var services = Handler.MauiContext.Services;

        var mainPage = await MainThread.InvokeOnMainThreadAsync(() =>
            services.GetRequiredService<MainPage>());

        await SetPageOnMainThreadAsync(mainPage);
    }

    /// <summary>
    /// The first page: Setup until the connection is configured, then Login.
    /// </summary>
    private Task<Page> DetermineNextPageAsync()
    {
        var services = Handler.MauiContext.Services;

        return MainThread.InvokeOnMainThreadAsync<Page>(() => _settings.IsConfigured
            ? services.GetRequiredService<LoginPage>()
            : services.GetRequiredService<SetupPage>());
    }

    /// <summary>
    /// Always targets the first window. CreateWindow builds only one, and the mutex keeps this to
    /// one process.
    /// </summary>
    private static Task SetPageOnMainThreadAsync(Page nextPage)
        => MainThread.InvokeOnMainThreadAsync(() =>
            Current!.Windows[0].Page = nextPage);

    private static ContentPage BuildFallbackPage(Exception ex) => new()
    {
        Content = new VerticalStackLayout
        {
            Padding = new Thickness(40),
            Spacing = 16,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "Startup Error",
                    FontSize = 24,
                    FontAttributes = FontAttributes.Bold,
                },
                new Label { Text = ex.GetBaseException().Message },
                new Button
                {
                    Text = "Close",
                    Command = new Command(() => Microsoft.Maui.Controls.Application.Current?.Quit())
                }
            }
        }
    };

    private void HookUnhandledExceptions()
    {
        // CLR-level fatal exceptions (AppDomain).
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is not guaranteed to be an Exception, so anything else is wrapped;
            // the handler always receives an Exception.
            var exception = args.ExceptionObject as Exception
                ?? new Exception($"Unknown fatal error: {args.ExceptionObject}");

            // Fire-and-forget with blocking wait — process is doomed either way.
            Task.Run(() => _errorHandler.HandleUnhandledAsync(exception, "Unhandled CLR exception."))
                .GetAwaiter()
                .GetResult();
        };

        // Fire-and-forget task failures that were never awaited.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Marks the exception as handled before the report is started; the report itself is
            // not awaited.
            args.SetObserved();
            _ = _errorHandler.HandleAsync(
                args.Exception, "An unobserved async exception was caught.");
        };
    }
}

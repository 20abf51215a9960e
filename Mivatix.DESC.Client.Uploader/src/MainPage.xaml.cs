using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif
using System;
using System.ComponentModel;
using System.Linq;
#if WINDOWS
using Windows.System;
using WinRT.Interop;
#endif

namespace Mivatix.DESC.Client;

// The upload page: search for a fileset, pick an upload source and upload it. MainViewModel holds the
// state; this code-behind moves focus when view-model values change, wires keyboard navigation on the
// native search box and result list, and keeps the window from closing while an upload runs.
public partial class MainPage : ContentPage
{
#if WINDOWS
    // Native controls behind the search entry and the result list, hooked for keyboard navigation.
    private Microsoft.UI.Xaml.Controls.TextBox? _platformSearchEntry;
    private Microsoft.UI.Xaml.FrameworkElement? _platformResults;
    private bool _searchKeyboardHooked;
    private EventHandler<object>? _stickyHeadersHandler;
#endif

    // Set once the Closing hook is registered on the native window so it's never double-attached.
    private bool _closeHookRegistered;

#if WINDOWS
    // Clears the close-blocked message again after a few seconds.
    private IDispatcherTimer? _closeBlockedTimer;
#endif

    private readonly MainViewModel _vm;
    private readonly MaintenanceIndicatorViewModel _maintenanceVm;
    private readonly ILogger _logger;

    // Resolves the fileset page when a fileset is opened.
    private readonly System.IServiceProvider _services;

    // Blocks the app window from closing while an upload is preparing or active.
    private readonly UploadActivity _activity;

#if WINDOWS
    private void OnSearchEntryGotFocus(object? sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With a committed pick in the box, select it all so typing starts a fresh search.
        if (_vm.HasSelectedItem && sender is Microsoft.UI.Xaml.Controls.TextBox box) box.SelectAll();
    }

    // OnSearchEntryPlatformKeyDown (Down moves into the results, Tab marks keyboard navigation)
    private void OnSearchEntryPlatformKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (!_vm.HasSearchResults) return;
        // Marked handled so the text box doesn't act on Down as well. Tab isn't handled, so normal
        // focus movement still happens.
        if (e.Key == VirtualKey.Down) { _vm.IsKeyboardNavigating = true; _platformResults?.Focus(Microsoft.UI.Xaml.FocusState.Keyboard); e.Handled = true; }
        if (e.Key == VirtualKey.Tab) _vm.IsKeyboardNavigating = true;
    }

    // OnSearchResultsPlatformKeyDown (Up on first item, Down, Enter/Escape)
    private void OnSearchResultsPlatformKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Up:
                var lv = _platformResults as Microsoft.UI.Xaml.Controls.ListViewBase;
                // Only go back to the search box once the selection reaches the first item; Escape
                // does it from anywhere in the list.
                if ((lv?.SelectedIndex ?? -1) <= 0)
                {
                    _vm.IsKeyboardNavigating = false;
                    _vm.SelectedItem = null;
                    _platformSearchEntry?.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                    e.Handled = true;
                }
                else
                {
                    // Not handled, so the list still moves its own selection up.
                    _vm.IsKeyboardNavigating = true;
                }
                break;
            case VirtualKey.Down: _vm.IsKeyboardNavigating = true; break;
            case VirtualKey.Enter:
                _vm.ConfirmKeyboardSelectionCommand.Execute(null);
                // Swallow the Return so the list doesn't act on it after the confirmation.
                e.Handled = true;
                break;
            case VirtualKey.Escape:
                _vm.IsKeyboardNavigating = false;
                _vm.SelectedItem = null;
                _platformSearchEntry?.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                e.Handled = true;
                break;
        }
    }

    // OnSearchResultsPlatformLostFocus (drop keyboard highlight when focus leaves the list)
    private void OnSearchResultsPlatformLostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Only a keyboard highlight is cleared. A row picked with the pointer keeps its selection
        // when focus leaves.
        if (_vm.IsKeyboardNavigating)
        {
            _vm.IsKeyboardNavigating = false;
            _vm.SelectedItem = null;
        }
    }

    // OnSearchResultsPlatformPointerPressed (the pointer owns the highlight from now on)
    private void OnSearchResultsPlatformPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // With this false, LostFocus leaves the clicked selection alone.
        _vm.IsKeyboardNavigating = false;
    }
#endif

    public MainPage(MainViewModel vm, DiagnosticsPanelViewModel panelVm, UpdateBannerViewModel updateVm, MaintenanceIndicatorViewModel maintenanceVm, ILoggerFactory loggerFactory, System.IServiceProvider services, UploadActivity activity)
    {
        _logger = loggerFactory.CreateLogger(GetType());
        _services = services;
        _activity = activity;

        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
        _maintenanceVm = maintenanceVm;

        // These controls take their own view models instead of inheriting the page's
        // MainViewModel.
        DiagPanel.BindingContext = panelVm;
        UpdateBanner.BindingContext = updateVm;
        MaintenanceIndicator.BindingContext = maintenanceVm;

        // The diagnostics text in the title bar opens the diagnostics panel.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => panelVm.Open();
        DiagTriggerButton.GestureRecognizers.Add(tap);

        vm.OpenFilesetRequested += OpenFileset;

        // Drive focus from the view model rather than binding it.
        vm.UploadCommand.PropertyChanged += (_, e) => {
            // IsRunning turning false covers every way the upload command can finish, and focus
            // returns to Submit each time.
            if (e.PropertyName == nameof(IAsyncRelayCommand.IsRunning) && !vm.UploadCommand.IsRunning)
                Dispatcher.Dispatch(() => UploadButton.Focus());
        };
        vm.PropertyChanged += (_, e) => {
            // Cancel becomes actionable once an upload is busy.
            if (e.PropertyName == nameof(MainViewModel.IsBusy) && vm.IsBusy) Dispatcher.Dispatch(() => CancelButton.Focus());
            // Picking a result moves focus on to the upload source.
            if (e.PropertyName == nameof(MainViewModel.HasSelectedItem) && vm.HasSelectedItem)
                Dispatcher.Dispatch(() => UploadSourceEntry.Focus());
            // Once an upload source is set, put the caret at its end and move on to the upload button.
            if (e.PropertyName == nameof(MainViewModel.HasUploadSource) && vm.HasUploadSource)
                Dispatcher.Dispatch(() => { UploadSourceEntry.CursorPosition = vm.UploadSourcePath?.Length ?? 0; UploadButton.Focus(); });
        };
    }

    // Runs on every page show, so initialization is retried each time the page comes back.
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _maintenanceVm.PropertyChanged += OnMaintenancePropertyChanged;
        // This runs on every appearance, and polling may still be running from the fileset page,
        // so Start is called while already started.
        _maintenanceVm.Start(Dispatcher);
        _vm.OnMaintenanceChanged(); // in case maintenance began or ended while this page was off-screen
        // This runs on every appearance outside maintenance, not only the first time.
        if (!_maintenanceVm.IsInProgress) await _vm.InitializeAsync(); // maintenance may have ended while another page was showing
        RegisterCloseProtection();
        RegisterSearchKeyboardHandlers();
        SearchEntry.Focus();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Keep the maintenance polling running while this page or the fileset page is showing;
        // stop it otherwise.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not MainPage and not FilesetPage)
            _maintenanceVm.Stop();
        // Unsubscribed even while polling continues, so maintenance changes seen on the fileset
        // page don't reach this page. OnAppearing resubscribes and calls OnMaintenanceChanged to
        // catch up.
        _maintenanceVm.PropertyChanged -= OnMaintenancePropertyChanged;
        UnregisterSearchKeyboardHandlers();
    }

    private async void OnMaintenancePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MaintenanceIndicatorViewModel.IsInProgress)
            && e.PropertyName != nameof(MaintenanceIndicatorViewModel.LockoutMessage)) return;
        _vm.OnMaintenanceChanged();
        if (e.PropertyName == nameof(MaintenanceIndicatorViewModel.IsInProgress)
            && !_maintenanceVm.IsInProgress && !_vm.IsInitialized && !_vm.IsInitializing)
        {
            // Maintenance just ended — data operations can proceed again
            await _vm.InitializeAsync();
        }
        else if (e.PropertyName == nameof(MaintenanceIndicatorViewModel.IsInProgress)
                 && _maintenanceVm.IsInProgress && _vm.IsBusy)
        {
            // Maintenance just started during an upload — tell the user rather than letting them guess.
            try
            {
                await DisplayAlertAsync("Maintenance Has Started", "Scheduled maintenance has started while your upload is running. It may finish, or it may fail if DESC goes offline. If it fails, upload it again after maintenance is over.", "OK");
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not show the maintenance-started alert."); }
        }
    }

    // Shows the fileset's page in the window; its callback brings this page back and, when asked,
    // opens the upload-source selection.
    private void OpenFileset(Fileset fileset)
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window == null) return;
        var page = _services.GetRequiredService<FilesetPage>();
        page.Configure(fileset, uploadZip =>
        {
            // Restoring this page raises OnAppearing again, which rehooks the keyboard handlers
            // and the maintenance subscription.
            window.Page = this;
            // Queued so the source picker opens after the page swap, not during the callback.
            if (uploadZip) Dispatcher.Dispatch(() => _vm.SelectUploadSourceCommand.Execute(null));
        });
        // Shown only after Configure, so the page already has its fileset.
        window.Page = page;
    }

    // --- Close protection ---------------------------------------------------------------------
    // Hooks the native window's Closing event so the window can't be closed while an upload is
    // preparing or running.
    private void RegisterCloseProtection()
    {
        if (_closeHookRegistered) return;
        _closeHookRegistered = true;
#if WINDOWS
        // The flag is set before the native window lookup, so this hook is attempted once per page
        // instance, not once per appearance.
        if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow) return;
        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(nativeWindow)));
        if (appWindow == null) return;
        appWindow.Closing += (_, args) =>
        {
            // UploadActivity covers the preparing phase that MainViewModel.IsBusy doesn't see.
            if (_activity.IsBusy)
            {
                // UploadActivity is checked first and raises its own notice, so the timed
                // CloseBlockedMessage below is used only when MainViewModel alone reports busy.
                args.Cancel = true;
                _activity.NotifyCloseBlocked();
                return;
            }
            if (!_vm.IsBusy) return;   // idle - close normally

            args.Cancel = true;
            _vm.CloseBlockedMessage = "Upload in progress — please wait or cancel before closing.";
            // Stopping the earlier timer makes repeated close attempts restart the three seconds,
            // so an older tick can't clear the newer message early.
            _closeBlockedTimer?.Stop();
            _closeBlockedTimer = Application.Current!.Dispatcher.CreateTimer();
            _closeBlockedTimer.Interval = TimeSpan.FromSeconds(3);
            _closeBlockedTimer.IsRepeating = false;
            _closeBlockedTimer.Tick += (_, _) => { _vm.CloseBlockedMessage = null; _closeBlockedTimer = null; };
            _closeBlockedTimer.Start();
        };
#endif
    }

    // Keyboard navigation wiring for the search: MAUI doesn't surface the WinUI key events, so this
    // hooks the platform controls directly - _vm holds the state and logic.
    private void RegisterSearchKeyboardHandlers()
    {
        // The flag is only set once a platform view has been found, so a later appearance tries
        // again if the handlers weren't ready.
#if WINDOWS
        if (_searchKeyboardHooked) return;

        if (SearchEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox searchEntryPlatform)
        {
            _platformSearchEntry = searchEntryPlatform;
            searchEntryPlatform.KeyDown += OnSearchEntryPlatformKeyDown;
            searchEntryPlatform.GotFocus += OnSearchEntryGotFocus;
            _searchKeyboardHooked = true;
        }
        if (SearchResultsView.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement resultsPlatform)
        {
            _platformResults = resultsPlatform;
            resultsPlatform.KeyDown += OnSearchResultsPlatformKeyDown;
            resultsPlatform.LostFocus += OnSearchResultsPlatformLostFocus;
            resultsPlatform.PointerPressed += OnSearchResultsPlatformPointerPressed;
            _searchKeyboardHooked = true;

            // Turn off sticky group headers. ItemsPanelRoot is only the real panel once the list has
            // loaded, so retry on LayoutUpdated (up to 20 times) until it is.
            if (resultsPlatform is Microsoft.UI.Xaml.Controls.ListViewBase listView)
            {
                // The count belongs to this registration's handler, so each new hook starts again
                // from zero.
                var retries = 0;
                _stickyHeadersHandler = (_, _) =>
                {
                    if (listView.ItemsPanelRoot is Microsoft.UI.Xaml.Controls.ItemsStackPanel panelNow)
                    {
                        panelNow.AreStickyGroupHeadersEnabled = false;
                        // The handler detaches itself once the panel is found, which ends the
                        // retries.
                        listView.LayoutUpdated -= _stickyHeadersHandler;
                        _stickyHeadersHandler = null;
                    }
                    else if (++retries >= 20)
                    {
                        listView.LayoutUpdated -= _stickyHeadersHandler;
                        _stickyHeadersHandler = null;
                    }
                };
                if (listView.ItemsPanelRoot is Microsoft.UI.Xaml.Controls.ItemsStackPanel panel)
                {
                    panel.AreStickyGroupHeadersEnabled = false;
                    // In this branch the retry handler was never attached, so it's dropped.
                    _stickyHeadersHandler = null;
                }
                else
                    listView.LayoutUpdated += _stickyHeadersHandler;
            }
        }
#endif
    }

    private void UnregisterSearchKeyboardHandlers()
    {
#if WINDOWS
        if (_platformSearchEntry != null)
        {
            _platformSearchEntry.KeyDown -= OnSearchEntryPlatformKeyDown;
            _platformSearchEntry.GotFocus -= OnSearchEntryGotFocus;
            _platformSearchEntry = null;
        }
        if (_platformResults != null)
        {
            _platformResults.KeyDown -= OnSearchResultsPlatformKeyDown;
            _platformResults.LostFocus -= OnSearchResultsPlatformLostFocus;
            _platformResults.PointerPressed -= OnSearchResultsPlatformPointerPressed;
            // Only a retry handler that is still pending needs detaching.
            if (_stickyHeadersHandler is not null && _platformResults is Microsoft.UI.Xaml.Controls.ListViewBase lv)
                lv.LayoutUpdated -= _stickyHeadersHandler;
            _stickyHeadersHandler = null;
            _platformResults = null;
        }
        // Reset so the next OnAppearing hooks the platform views again.
        _searchKeyboardHooked = false;
#endif
    }
}

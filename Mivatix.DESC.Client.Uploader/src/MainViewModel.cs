/*
 * Drives the uploader's main screen: debounced search for a fileset, validation of a folder or zip
 * file as the upload source, then packaging, part-by-part upload and server-side completion. The
 * search flow chains OnSearchQueryChanged, DelayedSearchAsync and ExecuteSearchCoreAsync, which
 * fill SearchResults; choosing a result sets SelectedItem, which rewrites SearchQuery.
 * SelectUploadSourceAsync hands a path to ValidateAndRegisterSourceAsync, which checks it locally
 * and with the server before it sets UploadSourcePath. UploadAsync then runs DoUploadAsync, which
 * zips a folder if needed and calls StreamZipToApiAsync. The State property gates every command
 * and most of the derived display properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Ionic.Zip;
using Ionic.Zlib;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Mivatix.DESC.Client;
using Mivatix.IO;
using FileParameter = Mivatix.DESC.Client.Proxies.Upload.FileParameter;
using System.Linq;

namespace Mivatix.DESC.Client;

/// <summary>
/// Main view model of the uploader: finds a fileset, selects an upload
/// source for it and uploads that source in parts.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    #region Private fields

    /// <summary>
    /// A query whose trimmed text is shorter than this clears the results and sends no request,
    /// both while typing and through the Search command.
    /// </summary>
    private const int MinSearchLength = 2;

    /// <summary>
    /// Typing pauses shorter than this many milliseconds restart the wait, so a burst of keystrokes
    /// sends one search.
    /// </summary>
    private const int DebounceMs = 400;

    private const double SearchResultRowHeight = 44;
    private const double SearchResultGroupHeaderHeight = 23;
    /// <summary>
    /// Six rows of 44 units each, or 264; SearchResultsHeight returns this value whatever the
    /// number of results.
    /// </summary>
    private const double SearchResultsMaxHeight = 6 * SearchResultRowHeight;

    private readonly IClient _api;
    private readonly IAuthService _auth;
    private readonly IErrorHandler _errorHandler;
    private readonly ILogger _logger;
    private readonly IServiceProvider _services;
    private readonly UpdateBannerViewModel _updateBanner;
    private readonly MaintenanceIndicatorViewModel _maintenance;

    /// <summary>
    /// Owns the pending debounced search. Each new keystroke, an explicit search, or maintenance
    /// cancels and disposes it through CancelAndDisposeCts.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Created for each upload in DoUploadAsync and torn down in UploadAsync's finally, which
    /// unhooks _elapsedTickHandler and sets both fields to null.
    /// </summary>
    private IDispatcherTimer? _elapsedTimer;
    private EventHandler? _elapsedTickHandler;
    /// <summary>
    /// Measures upload time for ElapsedDisplay. It is restarted for each upload and stopped either
    /// after server completion or in UploadAsync's finally.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Created by UploadAsync for one upload. CancelUploadAsync cancels it, and UploadAsync
    /// disposes it when the upload ends.
    /// </summary>
    private CancellationTokenSource? _uploadCts;
    /// <summary>
    /// Set during folder validation and read by DoUploadAsync as the folder for the temporary
    /// package; when null, the system temp path is used instead.
    /// </summary>
    private string? _resolvedTempDir;
    /// <summary>
    /// Loaded at initialization. It supplies the fileset moniker used in the placeholder and in
    /// alerts, and it stays null if the server call does not succeed.
    /// </summary>
    private AliasSettings? _aliasSettings;

    #endregion

    #region Observable properties

    /// <summary>
    /// Raw search results. Its CollectionChanged handler in the constructor clears the grouping
    /// cache and raises change events for the views derived from it.
    /// </summary>
    public ObservableCollection<Fileset> SearchResults { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCurrentUser))]
    public partial string? CurrentUser { get; set; }

    /// <summary>
    /// Changing State raises CanExecuteChanged for every command and change events for all the
    /// state-derived properties, so new states only need adding to IsBusy, StatusMessage and
    /// StatusColor.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectUploadSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelUploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(ManageFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignOutCommand))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyPropertyChangedFor(nameof(StatusMessage))]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    [NotifyPropertyChangedFor(nameof(StatusColor))]
    [NotifyPropertyChangedFor(nameof(IsMaintenanceLockout))]
    [NotifyPropertyChangedFor(nameof(ShowUploadForm))]
    public partial UploadState State { get; set; } = UploadState.Initial;

    /// <summary>
    /// True while a search request is in flight. It blocks Upload and Search and is reset in
    /// ExecuteSearchCoreAsync's finally.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    public partial bool IsSearching { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyPropertyChangedFor(nameof(ShowUploadForm))]
    public partial bool IsInitialized { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInitializationError))]
    public partial bool IsInitializing { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInitializationError))]
    public partial string? InitializationError { get; set; }

    /// <summary>
    /// Runs on every text change, including the change OnSelectedItemChanged makes when it writes
    /// the display name of the chosen fileset.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        // When the new text matches the selected fileset's display name, the change came from the
        // selection itself and must not undo it. For example, picking "Acme: [12] Survey" writes
        // that exact text back.
        if (SelectedItem is not null)
        {
            // Re-selecting same item from dropdown, do nothing
            if (value == FormatFilesetDisplayName(SelectedItem))
                return;

            // The user has edited the text of the selection, clear the selection
            SelectedItem = null;
            // The source was validated against the old selection, so it is dropped together with
            // it.
            UploadSourcePath = null;
        }

        // Any earlier pending search is cancelled before a new one is considered, even when no new
        // search will start.
        CancelAndDisposeCts(ref _searchCts);

        // Searches are not started while an upload or validation is running or during maintenance.
        if (IsBusy || _maintenance.IsInProgress)
            return;

        // For example, " a " trims to a length of 1, below the minimum of 2, so the results are
        // cleared instead of a search being started.
        if (value.Trim().Length < MinSearchLength)
        {
            SearchResults.Clear();
            IsSearching = false;
            return;
        }

        var cts = new CancellationTokenSource();
        _searchCts = cts;
        // Started without being awaited. Its own catch blocks handle cancellation and errors, and
        // the next keystroke cancels it through _searchCts.
        _ = DelayedSearchAsync(cts.Token);
    }

    [ObservableProperty]
    public partial string SearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SearchPlaceholder { get; set; } = @"Search…";

    /// <summary>
    /// Changing the selection refreshes the commands that need a selected fileset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedItem))]
    [NotifyCanExecuteChangedFor(nameof(ClearSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectUploadSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ManageFilesCommand))]
    public partial Fileset? SelectedItem { get; set; }

    /// <summary>
    /// Any new selection, or a cleared one, removes a stale source error flag.
    /// </summary>
    partial void OnSelectedItemChanged(Fileset? value)
    {
        HasUploadSourceError = false;

        // During arrow-key navigation the results list and typed text stay as they are until
        // ConfirmKeyboardSelection runs. A null value leaves both unchanged.
        if (value is not null && !IsKeyboardNavigating)
        {
            SearchResults.Clear();
            SearchQuery = FormatFilesetDisplayName(value);
        }
    }

    /// <summary>
    /// Set only after local and server validation succeed in ValidateAndRegisterSourceAsync, and
    /// cleared whenever the selection is cleared or edited away.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUploadSource))]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    public partial string? UploadSourcePath { get; set; }

    /// <summary>
    /// Marks the source picker as failed after a rejected validation. Choosing a new path or a new
    /// selection resets it.
    /// </summary>
    [ObservableProperty]
    public partial bool HasUploadSourceError { get; set; }

    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    /// <summary>
    /// Holds "Part n of m" only for multi-part uploads and is empty otherwise; HasChunkDisplay
    /// follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChunkDisplay))]
    public partial string? ChunkDisplay { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string TotalSizeDisplay { get; set; } = "—";

    [ObservableProperty]
    public partial string ProcessedDisplay { get; set; } = "—";

    [ObservableProperty]
    public partial string CurrentSpeedDisplay { get; set; } = "—";

    [ObservableProperty]
    public partial string ElapsedDisplay { get; set; } = "—";

    [ObservableProperty]
    public partial string EtaDisplay { get; set; } = "—";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCloseBlockedMessage))]
    public partial string? CloseBlockedMessage { get; set; }

    /// <summary>
    /// A new or cleared source resets all progress readouts to their placeholder "—" values.
    /// </summary>
    partial void OnUploadSourcePathChanged(string? value)
    {
        HasUploadSourceError = false;
        ProgressValue        = 0;
        ChunkDisplay         = string.Empty;
        TotalSizeDisplay     = "—";
        ProcessedDisplay     = "—";
        CurrentSpeedDisplay  = "—";
        ElapsedDisplay       = "—";
        EtaDisplay           = "—";

        // A finished, cancelled or failed result is cleared so the form is ready again. A busy
        // state such as Validating is left for the caller to reset.
        if (State is UploadState.UploadComplete or UploadState.Cancelled or UploadState.Error)
            State = UploadState.Initial;
    }

    #endregion

    #region Construction & Life-cycle

    /// <summary>
    /// Every dependency is required and a null one throws ArgumentNullException. The logger is
    /// created from the factory using this type's runtime type.
    /// </summary>
    public MainViewModel(IClient api,
        IAuthService auth,
        IErrorHandler errorHandler,
        ILoggerFactory loggerFactory,
        IServiceProvider services,
        UpdateBannerViewModel updateBanner,
        MaintenanceIndicatorViewModel maintenance)
    {
        _updateBanner = updateBanner ?? throw new ArgumentNullException(nameof(updateBanner));
        _maintenance  = maintenance  ?? throw new ArgumentNullException(nameof(maintenance));

        _api = api ?? throw new ArgumentNullException(nameof(api));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _errorHandler = errorHandler ?? throw new ArgumentNullException(nameof(errorHandler));
        _logger = loggerFactory?.CreateLogger(GetType())
                  ?? throw new ArgumentNullException(nameof(loggerFactory));
        _services = services ?? throw new ArgumentNullException(nameof(services));

        // GroupedSearchResults is cached, so any change to SearchResults must discard the cache
        // before the views are told to re-read it.
        SearchResults.CollectionChanged += (_, _) =>
        {
            _cachedGroupedResults = null;
            OnPropertyChanged(nameof(HasSearchResults));
            OnPropertyChanged(nameof(GroupedSearchResults));
            OnPropertyChanged(nameof(SearchResultsHeight));
        };
    }

    /// <summary>
    /// Loads the user greeting and alias settings. IsInitialized becomes true only when both calls
    /// complete without throwing.
    /// </summary>
    [RelayCommand]
    public async Task InitializeAsync()
    {
        IsInitializing = true;
        InitializationError = null;

        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var whoamiTask = _api.ApiUploadWhoamiAsync();
            var aliasTask = _api.ApiUploadAliasSettingsAsync();

            // Throws if either request faults, which skips the assignments below and goes to the
            // catch block.
            await Task.WhenAll([ whoamiTask, aliasTask ]);

            var whoamiResult = await whoamiTask;
            CurrentUser = whoamiResult.Success
                ? "Hello, " + whoamiResult.Data
                : null;

            // An unsuccessful alias response keeps the earlier settings, and the default
            // placeholder stays when no moniker is available.
            var aliasResult = await aliasTask;
            if (aliasResult.Success)
            {
                _aliasSettings = aliasResult.Data;
            }

            if (!string.IsNullOrWhiteSpace(_aliasSettings?.FilesetMoniker))
            {
                SearchPlaceholder = "Search by " + _aliasSettings?.FilesetMoniker + " ID or title…";
            }

            IsInitialized = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing.");

            // A 401 or 403 status leaves InitializationError null, so no connection error card is
            // shown and the handler gets a null message.
            var apiEx = IErrorHandler.FindApiException(ex);
            var isAuthError = apiEx?.StatusCode is 401 or 403;

            InitializationError = isAuthError
                ? null
                : "Failed to initialize. Please check your connection.";

            // Cleared before the handler is awaited so the loading indicator is gone while the
            // handler's response is in progress; the finally block sets it again.
            IsInitializing = false;
            await _errorHandler.HandleAsync(ex, InitializationError);
        }
        finally
        {
            IsInitializing = false;
        }
    }

    #endregion

    #region Computed properties

    public bool HasCloseBlockedMessage => !String.IsNullOrEmpty(CloseBlockedMessage);

    public bool HasCurrentUser => !String.IsNullOrEmpty(CurrentUser);

    public bool HasInitializationError => !String.IsNullOrEmpty(InitializationError);

    /// <summary>
    /// Every state between validation and the final result counts as busy. Initial, UploadComplete,
    /// Cancelled and Error do not.
    /// </summary>
    public bool IsBusy => State is UploadState.Packaging
        or UploadState.Compressing
        or UploadState.Validating
        or UploadState.Uploading
        or UploadState.AwaitingServerResponse
        or UploadState.Processing;

    /// <summary>
    /// This and the two properties below read _maintenance directly, so they only raise change
    /// events when OnMaintenanceChanged runs.
    /// </summary>
    public bool CanInteract => IsInitialized && !IsBusy && !_maintenance.IsInProgress;

    /// <summary>
    /// The lockout card is shown only when no operation is running, so maintenance that starts
    /// during an upload does not hide its progress.
    /// </summary>
    public bool IsMaintenanceLockout => _maintenance.IsInProgress && !IsBusy;

    public string? MaintenanceLockoutMessage => _maintenance.LockoutMessage;

    public bool ShowUploadForm => IsInitialized && !IsMaintenanceLockout;

    /// <summary>
    /// Initial, and any state not listed, maps to an empty message. HasStatusMessage is false only
    /// for Initial.
    /// </summary>
    public string StatusMessage => State switch
    {
        UploadState.Packaging => "Packaging files…",
        UploadState.Compressing => "Compressing package…",
        UploadState.Validating => "Validating…",
        UploadState.Uploading => "Uploading to server…",
        UploadState.AwaitingServerResponse => "Waiting for server response…",
        UploadState.Processing => "Processing on server…",
        UploadState.UploadComplete => "Upload completed successfully.",
        UploadState.Cancelled => "Upload was cancelled.",
        UploadState.Error => "An error occurred during upload.",
        _ => string.Empty
    };

    public bool HasStatusMessage => State != UploadState.Initial;

    /// <summary>
    /// Requires Application.Current and each resource key to exist; a missing key makes the
    /// resource lookup throw.
    /// </summary>
    public Color StatusColor => State switch
    {
        UploadState.UploadComplete => (Color)Application.Current!.Resources["BrandPrimary"],
        UploadState.Error => (Color)Application.Current!.Resources["DangerText"],
        UploadState.Cancelled => (Color)Application.Current!.Resources["DangerButton"],
        _ => (Color)Application.Current!.Resources["Gray500"],
    };

    private IReadOnlyList<FilesetGroup>? _cachedGroupedResults;

    /// <summary>
    /// Built on first read after a change. Results are grouped by owner name, with "(No Owner)"
    /// used when the owner or its name is null, and groups are sorted by that key while the
    /// server's order is kept inside each group.
    /// </summary>
    public IReadOnlyList<FilesetGroup> GroupedSearchResults => this._cachedGroupedResults ??=
        SearchResults
            .GroupBy(f => f.Owner?.Name ?? "(No Owner)")
            .OrderBy(g => g.Key)
            .Select(g => new FilesetGroup(g.Key, g))
            .ToList();

    public bool HasSearchResults => SearchResults.Count > 0;

    public double SearchResultsHeight => SearchResultsMaxHeight;

    /// <summary>
    /// Tracks whether the current SelectedItem was set by
    /// keyboard navigation (arrow keys) rather than an explicit
    /// user action (click, tap, Enter, or Tab):
    ///
    ///   true  - keyboard is navigating; do NOT update the display field
    ///   false - user explicitly selected with Enter, Tab, or click; update the display
    /// </summary>
    internal bool IsKeyboardNavigating { get; set; }

    /// <summary>
    /// Raised by ManageFiles with the selected fileset; nothing happens when no handler is
    /// attached.
    /// </summary>
    public event Action<Fileset>? OpenFilesetRequested;

    public bool HasSelectedItem => SelectedItem is not null;

    public bool HasUploadSource => !string.IsNullOrEmpty(UploadSourcePath);

    public bool HasChunkDisplay => !string.IsNullOrEmpty(ChunkDisplay);

    #endregion

    #region CanExecute predicates

    /// <summary>
    /// Signing out is allowed during maintenance but not during an upload or validation.
    /// </summary>
    private bool CanSignOut() => !IsBusy;

    /// <summary>
    /// Uses the same trimmed minimum length as the typing path.
    /// </summary>
    private bool CanSearch() => CanInteract && SearchQuery.Trim().Length >= MinSearchLength;

    private bool CanManageFiles() => HasSelectedItem && CanInteract;

    private bool CanClearSelection() => CanInteract && HasSelectedItem;

    private bool CanSelectUploadSource() => HasSelectedItem && CanInteract;

    /// <summary>
    /// Must be called when maintenance starts or ends, because the properties and predicates that
    /// depend on _maintenance raise no change events on their own.
    /// </summary>
    public void OnMaintenanceChanged()
    {
        // Starting maintenance also stops any pending or running search and empties the dropdown.
        if (_maintenance.IsInProgress)
        {
            CancelAndDisposeCts(ref _searchCts);
            SearchResults.Clear();
            IsSearching = false;
        }

        // Maintenance toggles CanInteract and the lockout-card visibility.
        OnPropertyChanged(nameof(CanInteract));
        OnPropertyChanged(nameof(IsMaintenanceLockout));
        OnPropertyChanged(nameof(MaintenanceLockoutMessage));
        OnPropertyChanged(nameof(ShowUploadForm));

        // Sign-out and cancel-upload do not depend on maintenance, so they are not refreshed here.
        SearchCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        SelectUploadSourceCommand.NotifyCanExecuteChanged();
        UploadCommand.NotifyCanExecuteChanged();
        ManageFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// No selected item is checked, but each path shown that clears SelectedItem also clears
    /// UploadSourcePath. A mandatory update or maintenance blocks uploading.
    /// </summary>
    private bool CanUpload() => HasUploadSource && !IsBusy && !IsSearching && !_updateBanner.IsMandatory && !_maintenance.IsInProgress;

    /// <summary>
    /// Cancelling is offered only while an operation is running.
    /// </summary>
    private bool CanCancel() => IsBusy;

    #endregion

    #region Busines logic

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private async Task SignOutAsync()
    {
        try
        {
            await _auth.SignOutAsync();
            // Navigation happens only after sign-out returns, and only when the current
            // application is App.
            if (Application.Current is App app)
                await app.NavigateToLoginAsync();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Could not sign out.");
        }
    }

    /// <summary>
    /// Waits out the debounce interval. A cancellation during the wait ends the search quietly.
    /// </summary>
    private async Task DelayedSearchAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(DebounceMs, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The same token is passed on, so a keystroke during the request also cancels the request.
        await ExecuteSearchCoreAsync(ct);
    }

    /// <summary>
    /// Reads SearchQuery when the request is made, not when the keystroke happened, so the latest
    /// text is searched. Results are limited to 25.
    /// </summary>
    private async Task ExecuteSearchCoreAsync(CancellationToken ct)
    {
        IsSearching = true;
        try
        {
            var result = await _api.ApiUploadSearchAsync(SearchQuery, 25, ct);
            // Old results are cleared only after a response arrives, so a cancelled or failed
            // request keeps what was shown.
            SearchResults.Clear();

            // Assumes Data is non-null. A null Data throws, which the general catch reports as
            // "Search failed."
            foreach (var item in result.Data!)
                SearchResults.Add(item);
        }
        catch (OperationCanceledException)
        {
            // Discard caught cancellation, don't report to user.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching.");
            await _errorHandler.HandleAsync(ex, "Search failed.");
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>
    /// Runs immediately without the debounce wait and cancels any debounced search still pending,
    /// so the two do not race.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync(CancellationToken ct)
    {
        CancelAndDisposeCts(ref _searchCts);
        await ExecuteSearchCoreAsync(ct);
    }

    /// <summary>
    /// Ends arrow-key navigation by doing what a click would have done in OnSelectedItemChanged: it
    /// clears the dropdown and writes the display name.
    /// </summary>
    [RelayCommand]
    private void ConfirmKeyboardSelection()
    {
        if (SelectedItem is null)
            return;

        IsKeyboardNavigating = false;
        SearchResults.Clear();
        SearchQuery = FormatFilesetDisplayName(SelectedItem);
    }

    [RelayCommand(CanExecute = nameof(CanManageFiles))]
    private void ManageFiles()
    {
        if (SelectedItem is not null)
            OpenFilesetRequested?.Invoke(SelectedItem);
    }

    /// <summary>
    /// The order matters: the selection is cleared first, so the change to SearchQuery below finds
    /// no selection and, being empty, only clears results.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearSelection))]
    private void ClearSelection()
    {
        SelectedItem = null;
        UploadSourcePath = null;
        SearchResults.Clear();
        SearchQuery = string.Empty;
    }

    /// <summary>
    /// Asks whether to upload a folder or an existing zip and passes the picked path to validation
    /// under a matching validator key.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectUploadSource))]
    private async Task SelectUploadSourceAsync()
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        // The sheet returns the text of the pressed button, or "Cancel" or null when dismissed.
        // Only the two exact option strings below trigger an action.
        var action = await page.DisplayActionSheetAsync(
            "What would you like to upload?", "Cancel", null,
            "A folder",
            "An existing zip file");

        if (action == "A folder")
        {
            // A cancelled or failed pick does nothing.
            var result = await FolderPicker.Default.PickAsync(CancellationToken.None);
            if (result.IsSuccessful)
                await ValidateAndRegisterSourceAsync(result.Folder.Path, nameof(Folder));
        }
        else if (action == "An existing zip file")
        {
            await page.DisplayAlertAsync(
                "Existing Zip File",
                "Selecting a folder is the standard method of packaging files for upload.\n\n" +
                "If you have already prepared a compressed file, it must have been created with the 'Deflate' algorithm, " +
                "cannot be encrypted or password protected, " +
                $"and if it is greater than {Constants.MaxUploadSize.Bytes().Humanize()}, " +
                "it must be split into a spanned archive.",
                "OK");

            // The .zip filter is set only for WinUI, so other platforms get the picker without a
            // type filter.
            FileResult? zip = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select a zip file",
                FileTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".zip" } }
                })
            });

            if (zip is not null)
                await ValidateAndRegisterSourceAsync(zip.FullPath, nameof(ZipFile));
        }
    }

    /// <summary>
    /// Validates a source and registers it. The order is: the keyed validator, then a temp-folder
    /// check for folders, then the selection check, then the server's size check. UploadSourcePath
    /// is set only if every step passes, and every exit returns State to Initial.
    /// </summary>
    private async Task ValidateAndRegisterSourceAsync(string filePath, string validatorKey, CancellationToken ct = default)
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        try
        {
            // State is Validating for the whole method, which makes IsBusy true and disables the
            // other commands while dialogs are open.
            ct.ThrowIfCancellationRequested();
            HasUploadSourceError = false;
            State = UploadState.Validating;

            // The key is the type name passed by the caller ("Folder" or "ZipFile") and must match
            // a keyed registration, or this call throws into the general catch.
            IUploadSelectionValidator validator = _services.GetRequiredKeyedService<IUploadSelectionValidator>(validatorKey);

            _logger.LogDebug("Validating {Path} with {ValidatorType}.", filePath, validator.GetType().Name);
            UploadSourceValidationResult result = await validator.ValidateUploadSelectionAsync(filePath);

            if (!result.IsValid)
            {
                await page.DisplayAlertAsync(
                    "Cannot Use Selected Source",
                    result.ErrorMessage ?? "Validation failed.",
                    "OK"
                );

                HasUploadSourceError = true;
                State = UploadState.Initial;
                return;
            }

            // Only folders need temporary disk space, because an existing zip file is uploaded as
            // it is.
            if (validatorKey == nameof(Folder))
            {
                try
                {
                    // Cancelling the drive choice raises OperationCanceledException. Having no
                    // suitable drive raises a general exception, which the next catch turns into a
                    // source error.
                    _resolvedTempDir =
                        await ResolveTempDirectoryAsync(result.UncompressedBytes, ct);
                    _logger.LogDebug("Resolved temp directory as '{DirectoryName}'.", _resolvedTempDir);
                    // Creates DESC_Uploader_Temp on the chosen drive. It has no effect when the
                    // folder already exists or when it is the default temp path.
                    Directory.CreateDirectory(_resolvedTempDir);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Temp directory selection cancelled.");
                    State = UploadState.Initial;
                    return;
                }
                catch (Exception dirEx)
                {
                    // Without room for the package the folder cannot be uploaded, so it is not
                    // accepted.
                    _logger.LogError(dirEx, "Error resolving temp directory.");
                    HasUploadSourceError = true;
                    State = UploadState.Initial;
                    return;
                }
            }

            // The selection is checked after validation, so an empty selection is reported only
            // after the validator has run.
            if (SelectedItem is null)
            {
                await page.DisplayAlertAsync(
                    "Error",
                    $"No {_aliasSettings?.FilesetMoniker} selected. Please select a {_aliasSettings?.FilesetMoniker} before choosing an upload source.",
                    "OK"
                );

                State = UploadState.Initial;
                return;
            }

            try
            {
                // Sends the fileset and the uncompressed size for the server to approve. A reply
                // is accepted only when it is successful and its Data is true.
                var initResult = await _api.ApiUploadInitializeAsync(
                    SelectedItem.FilesetID, result.UncompressedBytes, ct);

                // Either an unsuccessful reply or a successful false one counts as rejection. The
                // server's own message is preferred over the generic size text.
                if (!initResult.Success || !initResult.Data)
                {
                    _logger.LogError(initResult.Error?.Message!);
                    var message = initResult.Error?.Message
                        ?? "Server rejected the upload size. Please select a smaller source.";

                    await page.DisplayAlertAsync(
                        "Server Validation Failed",
                        message,
                        "OK"
                    );

                    HasUploadSourceError = true;
                    State = UploadState.Initial;
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Server validation cancelled.");
                State = UploadState.Initial;
                return;
            }

            // Setting the path resets the progress readouts through OnUploadSourcePathChanged.
            // State is then set to Initial explicitly because Validating is not one of the states
            // that handler resets.
            UploadSourcePath = filePath;
            State = UploadState.Initial;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Source validation cancelled.");
            State = UploadState.Initial;
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Error during source validation and registration.");
            State = UploadState.Initial;
        }
    }

    /// <summary>
    /// Confirms, then runs the whole upload. The final state is UploadComplete, Cancelled or Error,
    /// and the timer and token source are always cleaned up.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpload))]
    private async Task UploadAsync()
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        // SelectedItem is assumed non-null here. The dialog also shows the full source path.
        if (!(await page.DisplayAlertAsync($"Confirm Upload",
            $"Upload to “{SelectedItem!.Title}” using the selected source?" +
            $"\n\n{UploadSourcePath}",
            "Upload", "Cancel")))
            return;

        // Prevent upload in case the user was able to press the
        // upload button via keyboard before maintenance was
        // issued
        if (_maintenance.IsInProgress)
            return;

        // The token source is created only after confirmation and the maintenance check, so a
        // declined dialog leaves nothing to dispose.
        _uploadCts = new CancellationTokenSource();
        var token = _uploadCts.Token;

        try
        {
            var checksum = await DoUploadAsync(token);

            State = UploadState.UploadComplete;

            // The checksum is copied before the success dialog so it is already on the clipboard
            // when the dialog says so.
            await Clipboard.Default.SetTextAsync(checksum);

            await page.DisplayAlertAsync(
                $"Upload Complete",
                $"The selected file(s) for “{SelectedItem?.Title}“ was uploaded successfully." +
                $"\n\nThe integrity checksum for your upload is:" +
                $"\n\n{checksum}" +
                $"\n\nYou can compare this with the value in the upload confirmation email to ensure " +
                $"the data you uploaded was not tampered with and matches exactly what was on your computer. " +
                $"This value has also been copied to your computer's clipboard " +
                $"if you need to paste it into another application.",
                $"OK");
        }
        catch (OperationCanceledException)
        {
            State = UploadState.Cancelled;
        }
        catch (Exception ex)
        {
            State = UploadState.Error;
            await _errorHandler.HandleAsync(ex, "Upload failed.");
        }
        finally
        {
            // Removes the tick handler before stopping the timer, so a late tick cannot update
            // ElapsedDisplay after this upload ends.
            if (_elapsedTimer is not null)
            {
                _elapsedTimer.Tick -= _elapsedTickHandler;
                _elapsedTimer.Stop();
                _elapsedTimer = null;
                _elapsedTickHandler = null;
            }

            _stopwatch.Stop();

            // Also cancels the token, which has no effect once the upload has finished.
            CancelAndDisposeCts(ref _uploadCts);
        }
    }

    /// <summary>
    /// Here the accept button is "No, continue". DisplayAlertAsync returns true for it, so the
    /// upload is cancelled only when it returns false, meaning "Yes, cancel".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelUploadAsync()
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        var confirmed = await page.DisplayAlertAsync(
            "Cancel Upload",
            "Are you sure you want to cancel the current operation?",
            "No, continue", "Yes, cancel");

        if (!confirmed)
            _uploadCts?.Cancel();
    }

    /// <summary>
    /// Packages the selected folder as an encrypted, split .zip file when needed, streams the
    /// package to the server part by part through <see cref="ProgressReportingFileStream"/>,
    /// tracks the elapsed time, upload rate and ETA, and returns the checksum of the package.
    /// </summary>
    private async Task<string> DoUploadAsync(CancellationToken ct)
    {
        // A missing source returns an empty checksum, and no timer is started.
        if (string.IsNullOrEmpty(UploadSourcePath))
            return string.Empty;

        // Start elapsed timer
        _elapsedTickHandler ??= (_, _) => ElapsedDisplay = FormatElapsed(_stopwatch.Elapsed);
        // The tick handler is created once and reused. A new 100 ms dispatcher timer is made for
        // each upload and refreshes ElapsedDisplay on the UI thread.
        _elapsedTimer = Application.Current!.Dispatcher.CreateTimer();
        _elapsedTimer.Interval = TimeSpan.FromMilliseconds(100);
        _elapsedTimer.Tick += _elapsedTickHandler;
        _stopwatch.Restart();
        _elapsedTimer.Start();

        // Set only for packages this method creates, so an existing zip file chosen by the user is
        // never deleted.
        bool tempCreated = false;
        string md5sum = string.Empty;

        FileInfo zipFile;
        Task packaging = Task.CompletedTask;
        // Tells a folder from a zip by checking the file system, not by the validator key used
        // earlier.
        if (Directory.Exists(UploadSourcePath))
        {
            // Package the source as a .zip
            State = UploadState.Packaging;
            ProgressValue = 0;
            ProcessedDisplay = "—";

            // A random name in the resolved temp folder keeps concurrent or leftover packages from
            // clashing.
            zipFile = new FileInfo(Path.Combine(_resolvedTempDir ?? Path.GetTempPath(), $"desc_upload_{Guid.NewGuid():N}.zip"));
            // Progress<T> posts Report calls from the packaging thread back to the context it was
            // created on, so these property writes run on that context. For example, 30 of 120
            // entries gives 0.25, and a Total of 0 gives 0.
            IProgress<(int Saved, int Total)> packagingProgress = new Progress<(int Saved, int Total)>(p =>
            {
                ProgressValue = p.Total > 0 ? (double)p.Saved / p.Total : 0;
                ProcessedDisplay = $"{p.Saved} / {p.Total} files packed";
            });

            // The access token is fetched before packaging because its UniqueId becomes the
            // archive password.
            var token = await _auth.GetAccessTokenAsync(ct);

            _logger.LogInformation("Packaging '{ZipFileName}'.", zipFile.FullName);
            // Awaited in the try below, whose finally removes what a failed or cancelled packaging
            // leaves behind.
            tempCreated = true;
            // The token only stops the task from starting. Once Save is running, a cancel is
            // noticed by the check that follows the await below.
            packaging = Task.Run(() =>
            {
                using ZipFile zip = new ZipFile();
                {
                    // Splits the archive into segments of the maximum upload size, with a floor of
                    // 65,536 bytes, so each segment can be sent as its own part.
                    zip.MaxOutputSegmentSize = Math.Max(Constants.MaxUploadSize, 65536);
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    zip.CompressionLevel = CompressionLevel.Level8;
                    // AES-256 encryption keyed by the token's UniqueId; a null token or UniqueId
                    // leaves Password null.
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    zip.Password = token?.UniqueId;
                    zip.AddDirectoryWillTraverseReparsePoints = true;
                    zip.AddDirectory(UploadSourcePath);

                    // Throttles progress to one report every 150 ms. The last entry is always
                    // reported, so the count ends at Total of Total.
                    long lastReportTicks = 0;
                    long throttleTicks = TimeSpan.FromMilliseconds(150).Ticks;
                    // Runs on the packaging thread. It reacts only to the event raised after each
                    // entry is written, and ignores it when the entry total is 0.
                    zip.SaveProgress += (_, e) =>
                    {
                        if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry
                            && e.EntriesTotal > 0)
                        {
                            var now = DateTime.UtcNow.Ticks;
                            if (e.EntriesSaved == e.EntriesTotal || now - lastReportTicks >= throttleTicks)
                            {
                                lastReportTicks = now;
                                packagingProgress.Report((e.EntriesSaved, e.EntriesTotal));
                            }
                        }
                    };
                    // Writes the .zip and, when split, its segment files next to it; these are the
                    // files the upload and the cleanup below find.
                    zip.Save(zipFile.FullName);
                }
            }, ct);
        }
        else
        {
            // An existing zip file is uploaded in place, along with any segment files
            // ZipFileChunks finds next to it.
            zipFile = new FileInfo(UploadSourcePath);
        }

        try
        {
            // Packaging errors surface here, inside the try, so the finally removes partial
            // output.
            await packaging;
            // FileInfo caches file attributes from when it was created, before the file existed,
            // so Refresh is needed for Length to reflect the saved package.
            zipFile.Refresh();
            // Catches a cancel that arrived while Save was running, before any byte is uploaded.
            ct.ThrowIfCancellationRequested();
            State = UploadState.Uploading;
            await StreamZipToApiAsync(zipFile, ct);

            _logger.LogDebug("Computing hash of '{ZipFileName}'.", zipFile.FullName);
            // Hashes only the file at zipFile's path, which for a split package is the final .zip
            // part. It runs after the server accepted completion and before temp files are
            // deleted.
            md5sum = zipFile.FullName.MD5Checksum();
        }
        finally
        {
            // Runs on success, failure and cancellation alike, deleting every segment and then the
            // .zip. A failed delete of one file does not stop the others.
            if (tempCreated)
            {
                _logger.LogDebug("Removing temp zip file '{ZipFileName}'.", zipFile.FullName);
                foreach (var chunk in zipFile.ZipFileChunks())
                {
                    try
                    {
                        chunk.Delete();
                    }
                    catch
                    {
                        // Suppress exceptions if the file was manually deleted, this manifests on
                        // Windows as FileNotFoundException.
                    }
                }

                try
                {
                    zipFile.Delete();
                }
                catch
                {
                    // Suppress exceptions if the file was manually deleted, this manifests on
                    // Windows as FileNotFoundException.
                }
            }
        }

        // Empty when the source path was missing, otherwise the checksum from above; an exception
        // skips this return.
        return md5sum;
    }

    /// <summary>
    /// Returns the default temp path when its drive has room. Otherwise it asks the user to choose
    /// among other fixed, ready drives with enough space, throws OperationCanceledException on
    /// cancel, and throws a general exception when no drive qualifies.
    /// </summary>
    private async Task<string> ResolveTempDirectoryAsync(long estimatedBytes, CancellationToken ct)
    {
        // Adds a 512 MiB margin to the estimate. For example, a 10 GiB folder needs 10.5 GiB free.
        var required = estimatedBytes + (512L * 1024 * 1024);
        var defaultTemp = Path.GetTempPath();

        // Reads the drive that holds the default temp folder, from that path's root.
        var defaultDrive = new DriveInfo(Path.GetPathRoot(defaultTemp)!);

        // Only evaluated when candidates are listed below, after the default drive has failed the
        // same free-space test.
        IEnumerable<DriveInfo> drives = DriveInfo.GetDrives().Where(d =>
            d.IsReady &&
            d.DriveType == DriveType.Fixed &&
            d.AvailableFreeSpace >= required
        );

        // Take the drive with the most free space if default drive doesn't qualify
        _logger.LogDebug("Resolving default temp directory '{DirectoryName}' for {Bytes} of available free space.", defaultTemp, required.Bytes());
        // The common case returns here without any dialog.
        if (defaultDrive.AvailableFreeSpace >= required)
            return defaultTemp;

        // Sorted by free space, largest first, so the roomiest drive is the first option.
        List<DriveInfo> candidates = drives
            .OrderByDescending(d => d.AvailableFreeSpace)
            .ToList();

        // Dialogs need a page; without one this throws, which the caller treats as a source error.
        Page page = Application.Current?.Windows.FirstOrDefault()?.Page
            ?? throw new InvalidOperationException("No active page for dialog.");

        if (candidates.Count == 0)
        {
            await page.DisplayAlertAsync(
                "Insufficient Disk Space",
                $"Packaging requires approximately {required.Bytes().Humanize()} of free space, " +
                $"but no drive has enough available. Free up space and try again.",
                "OK");

            // Thrown after the alert so the caller's general catch marks the source as failed
            // without a second dialog.
            throw new Exception("No drive has sufficient space for packaging a zip file.");
        }

        // Each option is the drive root with its trailing backslash removed, plus its free space.
        // For example, a D: drive with 200 GB free shows as "D:  (200 GB free)".
        string[] options = candidates
            .Select(d => $"{d.RootDirectory.FullName.TrimEnd('\\')}" +
                         $"  ({d.AvailableFreeSpace.Bytes().Humanize()} free)")
            .ToArray();

        ct.ThrowIfCancellationRequested();

        var chosen = await page.DisplayActionSheetAsync(
            $"Not enough space on {defaultDrive.Name.TrimEnd('\\')} " +
            $"({defaultDrive.AvailableFreeSpace.Bytes().Humanize()} free, ~{required.Bytes().Humanize()} needed).\n" +
            "Choose a drive for the temporary package:",
            "Cancel",
            null,
            options);

        // A dismissed sheet returns null and the Cancel button returns "Cancel"; both count as
        // cancelling.
        if (string.IsNullOrEmpty(chosen) || chosen == "Cancel")
            throw new OperationCanceledException("User cancelled drive selection.");

        // Options are built from candidates in the same order, so the chosen text's index picks
        // the matching drive.
        var driveIndex = Array.IndexOf(options, chosen);
        // Packages go in a fixed subfolder at the drive root, which the caller creates.
        return Path.Combine(candidates[driveIndex].RootDirectory.FullName, "DESC_Uploader_Temp");
    }

    /// <summary>
    /// Uploads the segment files in order, then the .zip, each as a separate request chained by a
    /// server session id, and then asks the server to finalize. Progress, speed and ETA are
    /// measured against the total bytes of all parts.
    /// </summary>
    private async Task StreamZipToApiAsync(FileInfo zipFile, CancellationToken ct)
    {
        // The segments come before the .zip, which must be sent last as the final part.
        List<FileInfo> chunks = zipFile.ZipFileChunks();
        List<FileInfo> allFiles = [.. chunks, zipFile];
        int totalParts = allFiles.Count;
        // For example, parts of 100 MB, 100 MB and 30 MB total 230 MB, which is the denominator
        // for every progress figure below.
        long totalAllBytes = allFiles.Sum(f => f.Length);
        long bytesSentSoFar = 0;
        long latestOverallBytes = 0;

        TotalSizeDisplay = totalAllBytes.Bytes().Humanize();
        ProcessedDisplay = "—";
        // A small non-zero value so the progress bar is no longer at its empty reset value before
        // the first bytes are reported.
        ProgressValue = 0.0001;

        // A single-part upload shows no part label.
        ChunkDisplay = totalParts > 1 ? $"Part 1 of {totalParts}" : string.Empty;

        // Null for the first part; after each accepted part it holds the id the server returned,
        // which the next part and the final completion call send back.
        string? sessionId = null;

        // Extend the HTTP timeout for the entire upload; large packages take far longer
        // than the default client timeout.
        using var _timeoutScope = RequestTimeoutScope.Begin(
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(12),
            true);

        // Parts are sent one after another, and each checks for cancellation before it starts.
        for (int i = 0; i < allFiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            FileInfo file = allFiles[i];
            int partNum = i + 1;
            // Bytes from earlier parts, so progress inside this part adds to them instead of
            // starting again at zero.
            long bytesAtStart = bytesSentSoFar;
            bool isFinal = partNum == totalParts;

            if (totalParts > 1)
                ChunkDisplay = $"Part {partNum} of {totalParts}";

            State = UploadState.Uploading;
            EtaDisplay = "—";

            // For example, 40 MB into the second of the parts above gives 140 of 230 MB, or about
            // 0.609. The last value is kept for the ETA calculation.
            var byteProgress = new Progress<ProgressReportingFileStream.ProgressChangedEventArgs>(e =>
            {
                long overallBytes = bytesAtStart + e.BytesRead;
                ProgressValue = (double)overallBytes / totalAllBytes;
                ProcessedDisplay = $"{overallBytes.Bytes().Humanize()} / {totalAllBytes.Bytes().Humanize()}";
                latestOverallBytes = overallBytes;
            });

            // The ETA uses the current rate over the bytes still to send. For example, 90 MB
            // remaining (92,160 KB) at 2,048 KB/s gives 45 seconds.
            var rateProgress = new Progress<ProgressReportingFileStream.RateChangedEventArgs>(e =>
            {
                CurrentSpeedDisplay = FormatSpeed(e.CurrentKilobytesPerSecond);

                // Uses the most recent byte count, which may lag behind slightly because the byte
                // and rate reports arrive separately.
                long remaining = totalAllBytes - latestOverallBytes;
                if (e.CurrentKilobytesPerSecond > 0 && remaining > 0)
                {
                    // The NaN and infinity checks keep an unusable result from reaching
                    // TimeSpan.FromSeconds, which throws on those values.
                    float seconds = remaining / 1024f / e.CurrentKilobytesPerSecond;
                    EtaDisplay = float.IsNaN(seconds) || float.IsInfinity(seconds)
                        ? "—"
                        : FormatElapsed(TimeSpan.FromSeconds(seconds));
                }
                else
                {
                    EtaDisplay = "—";
                }
            });

            // Fires once the whole part has been read. Progress snaps to the exact part end while
            // the request waits for the server's reply.
            var readCompletedProgress = new Progress<ProgressReportingFileStream.ReadCompletedEventArgs>(_ =>
            {
                long overall = bytesAtStart + file.Length;
                ProgressValue = (double)overall / totalAllBytes;
                ProcessedDisplay = $"{overall.Bytes().Humanize()} / {totalAllBytes.Bytes().Humanize()}";
                latestOverallBytes = overall;
                EtaDisplay = "Waiting for server…";
                CurrentSpeedDisplay = "—";
                // The next part sets Uploading again, and after the last part the state stays here
                // until DoUploadAsync returns.
                State = UploadState.AwaitingServerResponse;
            });

            // Each part is uploaded as its own HTTP request; the session id returned by the
            // server ties the parts together, and the final part is the .zip file itself.
            string mimeSubtype = isFinal ? "zip" : "octet-stream";
            // Disposed at the end of each loop pass, so only one part file is open at a time.
            using var fs = new ProgressReportingFileStream(
                file.FullName,
                262_144,
                true,
                byteProgress,
                rateProgress,
                readCompletedProgress,
                150);

            _logger.LogInformation("Uploading '{FileName}' ({Size}).", file.Name, file.Length.Bytes().Humanize());
            // The fileset id and sessionId are asserted non-null; the first part sends a null
            // session.
            var partResult = await _api.ApiUploadPartialAsync(
                SelectedItem!.FilesetID!,
                new FileParameter(fs, file.Name, $"application/{mimeSubtype}"),
                sessionId!,
                ct);

            // An unsuccessful reply stops the whole upload with an InvalidOperationException,
            // which UploadAsync shows as an error.
            if (partResult.Success)
            {
                sessionId = partResult.Data;
                _logger.LogInformation("The server accepted '{FileName}' ({Size}).", file.Name, file.Length.Bytes().Humanize());
            }
            else
            {
                _logger.LogError(partResult.Error?.Message);
                throw new InvalidOperationException(
                    partResult.Error?.Message ?? $"The server did not accept '{file.Name}'.");
            }

            // Counts the file's length as sent only after the server accepts the part.
            bytesSentSoFar += file.Length;
        }

        _logger.LogInformation("Finalizing the upload.");
        // Finalizing uses the session id of the last accepted part. A rejection here also throws,
        // so no checksum is produced.
        var result = await _api.ApiUploadPartialCompleteAsync(
            SelectedItem!.FilesetID!,
            sessionId!,
            ct);

        if (result.Success)
        {
            _logger.LogInformation("The server accepted the completion of package '{FileName}'.", Path.GetFileNameWithoutExtension(zipFile.Name));
        }
        else
        {
            _logger.LogError(result.Error?.Message);
            throw new InvalidOperationException(
                result.Error?.Message ?? $"The server did not accept the completed upload.");
        }

        // Stops the clock here so ElapsedDisplay shows the time up to server acceptance rather
        // than the time the hashing and cleanup take.
        _stopwatch.Stop();
        _elapsedTimer?.Stop();
        ElapsedDisplay = FormatElapsed(_stopwatch.Elapsed);
        EtaDisplay = "Complete";
        ProgressValue = 1.0;
        ChunkDisplay = string.Empty;

        // A cancel that arrives after the server already accepted the upload still ends as
        // Cancelled rather than UploadComplete.
        ct.ThrowIfCancellationRequested();
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Produces "Owner: [Id] Title", and ": [Id] Title" when there is no owner.
    /// OnSearchQueryChanged compares against this exact text, so the two must stay in sync.
    /// </summary>
    private static string FormatFilesetDisplayName(Fileset fileset) =>
        $"{fileset.Owner?.Name}: [{fileset.Id}] {fileset.Title}";

    /// <summary>
    /// For example, 1,536 KB/s shows as "1.50 MB/s" and 512 shows as "512.0 KB/s".
    /// </summary>
    private static string FormatSpeed(float kbps) =>
        kbps >= 1024 ? $"{kbps / 1024f:F2} MB/s" : $"{kbps:F1} KB/s";

    /// <summary>
    /// Shows the two largest non-zero units, from weeks down to seconds. For example, 3,725 seconds
    /// gives "1 hour, 2 minutes".
    /// </summary>
    private static string FormatElapsed(TimeSpan t) =>
        t.Humanize(precision: 2, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Second);

    /// <summary>
    /// Clears the field before cancelling, so a second caller finds null and does nothing. A null
    /// field is a no-op.
    /// </summary>
    private static void CancelAndDisposeCts(ref CancellationTokenSource? field)
    {
        // The atomic swap ensures only one caller receives the source, so it is cancelled and
        // disposed once.
        var cts = Interlocked.Exchange(ref field, null);
        cts?.Cancel();
        cts?.Dispose();
    }

    #endregion
}

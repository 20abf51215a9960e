using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Humanizer;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Color = Microsoft.Maui.Graphics.Color;

namespace Mivatix.DESC.Client;

/// <summary>Browses one fileset's folders, shows how much the open work would affect, and
/// adds, replaces or deletes its contents — optionally a whole folder at a time.</summary>
/// <remarks>Every change runs inside a <see cref="ChangeBatch"/>, so its storage is checked
/// against the upload limits, its impact is acknowledged, and everything after a failed
/// folder step is skipped rather than half done.</remarks>
public partial class FilesetViewModel : ObservableObject
{
    private const int SuggestZipAboveFileCount = 500;
    private const int MinReasonLength = 10;
    private readonly FilesetContentClient _client;
    private readonly TransferQueue _queue;
    private readonly UploadActivity _activity;
    private readonly IErrorHandler _errorHandler;
    private readonly UpdateBannerViewModel _updateBanner;
    private readonly MaintenanceIndicatorViewModel _maintenance;
    private readonly ILogger _logger;
    private string _moniker = "fileset";
    private string _requestMoniker = "request";
    private Fileset _fileset = null!;
    private Action<bool> _onBack = null!;
    private FilesetManagementState? _state;
    private int? _continuation;
    private IReadOnlyList<TransferItem> _transferItems = [];
    private CancellationTokenSource? _operationCts;
    private TaskCompletionSource<bool>? _warningResult;
    private bool _loadDeferred;
    public FilesetViewModel(FilesetContentClient client,
        TransferQueue queue,
        UploadActivity activity,
        IErrorHandler errorHandler,
        UpdateBannerViewModel updateBanner,
        MaintenanceIndicatorViewModel maintenance,
        ILoggerFactory loggerFactory)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _activity = activity ?? throw new ArgumentNullException(nameof(activity));
        _errorHandler = errorHandler ?? throw new ArgumentNullException(nameof(errorHandler));
        _updateBanner = updateBanner ?? throw new ArgumentNullException(nameof(updateBanner));
        _maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory))).CreateLogger(GetType());
    }

    /// <summary>Entries of the current folder, sorted by the server.</summary>
    public ObservableCollection<FilesetEntryRow> Rows { get; } = [];

    /// <summary>What the shell puts in the window title when it opens this screen.</summary>
    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    /// <summary>The folder being browsed, relative to the fileset root ("" means the root).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PathDisplay))]
    [NotifyPropertyChangedFor(nameof(IsInSubfolder))]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand))]
    public partial string CurrentPath { get; set; } = string.Empty;

    /// <summary>The current folder for display.</summary>
    public string PathDisplay => "/" + CurrentPath;

    /// <summary>True below the root.</summary>
    public bool IsInSubfolder => CurrentPath.Length > 0;

    /// <summary>True while the folder listing is being fetched.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanModify), nameof(CanBrowse), nameof(IsEmpty))]
    public partial bool IsLoading { get; set; }

    /// <summary>True while a change is running, which disables everything else.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanModify), nameof(CanBrowse), nameof(IsMaintenanceLockout))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>True once a listing has loaded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsLoaded { get; set; }

    /// <summary>True when another page of entries is available.</summary>
    [ObservableProperty]
    public partial bool HasMoreEntries { get; set; }

    /// <summary>The impact read-out's words, for example "In use by active requests · 84 MB".</summary>
    [ObservableProperty]
    public partial string ImpactDisplay { get; set; } = string.Empty;

    /// <summary>The resource key used to colour the impact read-out.</summary>
    [ObservableProperty]
    public partial string ImpactColorKey { get; set; } = "Gray500";

    /// <summary>The impact read-out's colour.</summary>
    public Color ImpactColor => (Color)Application.Current!.Resources[ImpactColorKey];

    /// <summary>
    /// The one line of write feedback: what is loading, what is happening, or what happened
    /// last.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string StatusMessage { get; set; }

    /// <summary>True when there is something to show under the read-out.</summary>
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>
    /// The whole batch's progress, 0 to 1. Bytes sent as a share of the batch's bytes, so it
    /// advances while a large file is uploading. Only ever shown while a batch is running.
    /// </summary>
    [ObservableProperty]
    public partial double TransferProgress { get; set; }

    /// <summary>The row currently selected in the entry list; selecting a folder opens it.</summary>
    [ObservableProperty]
    public partial FilesetEntryRow? SelectedRow { get; set; }

    /// <summary>
    /// True when the folder listing loaded and comes back empty. Shows a "No entries found"
    /// message instead of an empty list. False while the data is still loading or once it
    /// has not loaded at all.
    /// </summary>
    public bool IsEmpty => IsLoaded && !IsLoading && Rows.Count == 0;

    /// <summary>True when adding and deleting are permitted.</summary>
    public bool CanModify => !IsBusy && !IsLoading
        && !_updateBanner.IsMandatory && !_maintenance.IsInProgress;

    /// <summary>True when not busy and not loading data so that browsing old data is possible.</summary>
    public bool CanBrowse => !IsBusy && !IsLoading && !_maintenance.IsInProgress;

    /// <summary>True when the busy panel is covering the whole page for scheduled maintenance.</summary>
    public bool IsMaintenanceLockout => _maintenance.IsInProgress && !IsBusy;

    /// <summary>The note shown on the busy panel — the reason, when the server gave one.</summary>
    public string? MaintenanceLockoutMessage => _maintenance.LockoutMessage;

    /// <summary>True while this screen is showing the impact warning that a change would meet.</summary>
    [ObservableProperty]
    public partial bool IsWarningVisible { get; set; }

    /// <summary>
    /// True for data in use by an active request, which needs typing the name to confirm;
    /// false for approved data.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WarningColor), nameof(WarningBrush))]
    public partial bool IsWarningCritical { get; set; }

    /// <summary>The colour for this warning's icon and confirmation line — red when it needs
    /// the name typed, otherwise amber.</summary>
    public Color WarningColor =>
        (Color)Application.Current!.Resources[IsWarningCritical ? nameof(DefaultColorKey.DangerButton) : nameof(DefaultColorKey.WarningText)];

    /// <summary><see cref="WarningColor"/> as a brush, for binding directly.</summary>
    public Brush WarningBrush => new SolidColorBrush(WarningColor);

    /// <summary>The heading of the warning banner.</summary>
    [ObservableProperty]
    public partial string WarningTitle { get; set; } = string.Empty;

    /// <summary>The warning's explanation.</summary>
    [ObservableProperty]
    public partial string WarningMessage { get; set; } = string.Empty;

    /// <summary>What the person typed to confirm, when typing is required.</summary>
    [ObservableProperty]
    public partial string WarningConfirmationText { get; set; } = string.Empty;

    /// <summary>A caption above the confirmation field; empty when none is shown.</summary>
    [ObservableProperty]
    public partial string WarningConfirmationPrompt { get; set; } = string.Empty;

    /// <summary>What the warning names, one per row — the requests affected by this.</summary>
    public ObservableCollection<string> WarningRequests { get; } = [];

    /// <summary>The reason the person gives for the change.</summary>
    [ObservableProperty]
    public partial string WarningReason { get; set; } = string.Empty;

    /// <summary>A problem with the warning, else null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarningError))]
    public partial string? WarningError { get; set; }

    /// <summary>True when there is a warning problem to show.</summary>
    public bool HasWarningError => !string.IsNullOrEmpty(WarningError);

    /// <summary>Confirm the warning, checking the reason and that the confirmation names this fileset.</summary>
    [RelayCommand]
    private void ConfirmWarning()
    {
        // The minimum applies after trimming, so spaces alone never count towards the 10
        // characters.
        if (WarningReason.Trim().Length < MinReasonLength)
        {
            WarningError = $"Please give a reason of at least {MinReasonLength} characters.";
            return;
        }

        // Only in-use data needs the typed name. The match trims the input and ignores case, so "
        // abc12 " confirms "ABC12".
        if (IsWarningCritical
            && !string.Equals(WarningConfirmationText.Trim(), _fileset.Id, StringComparison.OrdinalIgnoreCase))
        {
            WarningError = "Type " + _fileset.Id + " to confirm.";
            return;
        }

        WarningError = null;
        // TrySetResult makes a second click harmless once the warning is already answered. With no
        // warning pending, nothing happens.
        _warningResult?.TrySetResult(true);
    }

    /// <summary>Dismiss the warning without confirming.</summary>
    [RelayCommand]
    private void CancelWarning()
    {
        WarningError = null;
        _warningResult?.TrySetResult(false);
    }

    /// <summary>Set the fileset this screen manages and how to leave it.</summary>
    public void Configure(Fileset fileset, Action<bool> onBack)
    {
        _fileset = fileset ?? throw new ArgumentNullException(nameof(fileset));
        _onBack = onBack ?? throw new ArgumentNullException(nameof(onBack));
        Title = $"[{fileset.Id}] {fileset.Title}";
    }

    /// <summary>
    /// Load the fileset's data — gated on the first call by <see cref="IsLoaded"/> so the
    /// Loaded handler can fire more than once freely.
    /// </summary>
    public async Task LoadAsync()
    {
        // Once a listing has loaded, later calls do nothing. A failed listing clears IsLoaded, so
        // the next call tries again.
        if (IsLoaded)
        {
            return;
        }

        // While maintenance runs, the load is only remembered. OnMaintenanceChanged starts it once
        // maintenance ends.
        if (_maintenance.IsInProgress)
        {
            _loadDeferred = true;
            return;
        }

        IsLoading = true;
        try
        {
            AliasSettings aliases = await _client.GetAliasSettingsAsync(CancellationToken.None);
            // The defaults "fileset" and "request" stay when the settings are null, blank or could
            // not be read.
            if (!string.IsNullOrWhiteSpace(aliases?.FilesetMoniker))
            {
                _moniker = aliases!.FilesetMoniker!;
            }

            if (!string.IsNullOrWhiteSpace(aliases?.RequestMoniker))
            {
                _requestMoniker = aliases!.RequestMoniker!;
            }
        }
        catch (Exception ex)
        {
            // The server's own words for the thing are a welcome nicety, not a need.
            _logger.LogWarning(ex, "Could not load the alias settings.");
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Scheduled maintenance has been announced, has begun or has ended: re-evaluate what may
    /// run, and run a load that was put off while the server was stopped.
    /// </summary>
    public void OnMaintenanceChanged()
    {
        OnPropertyChanged(nameof(CanModify));
        OnPropertyChanged(nameof(CanBrowse));
        OnPropertyChanged(nameof(IsMaintenanceLockout));
        OnPropertyChanged(nameof(MaintenanceLockoutMessage));
        NotifyActionsChanged();
        // The flag is cleared before the load starts, so a second change notice cannot start a
        // second load.
        if (!_maintenance.IsInProgress && _loadDeferred)
        {
            _loadDeferred = false;
            // The load is started without waiting, because this notice handler is synchronous.
            _ = LoadAsync();
        }
    }

    /// <summary>Explain a refused close: no point backing out while a change runs.</summary>
    public void OnCloseBlocked() =>
        StatusMessage = "Transfer in progress — please wait or cancel before closing.";

    /// <summary>Ask every relay command on the page to re-evaluate its CanExecute.</summary>
    private void NotifyActionsChanged()
    {
        BackCommand.NotifyCanExecuteChanged();
        GoUpCommand.NotifyCanExecuteChanged();
        LoadMoreCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        AddFilesCommand.NotifyCanExecuteChanged();
        AddFolderCommand.NotifyCanExecuteChanged();
        NewFolderCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsLoadingChanged(bool value) => NotifyActionsChanged();

    partial void OnIsBusyChanged(bool value)
    {
        // The shared activity flag follows this screen's busy state.
        _activity.IsBusy = value;
        NotifyActionsChanged();
    }

    /// <summary>
    /// ImpactColor is derived from the key, so it has to be announced whenever the key changes.
    /// </summary>
    partial void OnImpactColorKeyChanged(string value) => OnPropertyChanged(nameof(ImpactColor));

    partial void OnSelectedRowChanged(FilesetEntryRow? value)
    {
        if (value is null)
        {
            return;
        }

        // Clearing the selection lets the same folder row be chosen again later. The handler runs
        // again here with null and returns at once, so it does not recurse.
        SelectedRow = null;
        if (value.Entry.IsDirectory && CanBrowse)
        {
            _ = NavigateToAsync(value.Entry.Path);
        }
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void Back() => _onBack?.Invoke(false);

    private bool CanGoUp() => CanBrowse && IsInSubfolder;

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private Task GoUpAsync()
    {
        int separator = CurrentPath.LastIndexOf('/');
        // Drops the last segment: "a/b/c" goes to "a/b", and "a" goes to the root "".
        return NavigateToAsync(separator < 0 ? string.Empty : CurrentPath[..separator]);
    }

    private Task NavigateToAsync(string path)
    {
        CurrentPath = path;
        return LoadEntriesAsync();
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            await RefreshStateAsync();
            await LoadEntriesAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Read the impact summary the header shows.</summary>
    private async Task RefreshStateAsync()
    {
        try
        {
            _state = await _client.GetStateAsync(_fileset.FilesetID, CancellationToken.None);

            // The colour makes the impact visible before anyone tries a change: the brand
            // colour while the data is free to change, amber once it has been approved for
            // requests, red when a request is using it.
            string size = _state.DirectorySize.Bytes().Humanize();
            (string text, string colorKey) = _state.ImpactTier switch
            {
                FilesetImpactTier.ExtendedOpen => ($"Approved · {size}",
                    nameof(DefaultColorKey.WarningText)),
                FilesetImpactTier.ActiveOpen => ($"In use by active {Requests} · {size}",
                    nameof(DefaultColorKey.DangerButton)),
                _ => ($"Editable · {size}",
                    nameof(DefaultColorKey.BrandPrimary)),
            };

            // The read-out changes only on a successful read; after a failure, the previous text
            // and colour stay.
            ImpactDisplay = text;
            ImpactColorKey = colorKey;
        }
        catch (Exception ex)
        {
            await ReportAsync(ex, $"Could not load this {_moniker}.");
        }
    }

    /// <summary>Fetch the first page of the current folder, replacing the list.</summary>
    private async Task LoadEntriesAsync()
    {
        IsLoading = true;
        // The list is emptied before the fetch. If the fetch fails, it stays empty with IsLoaded
        // false, so IsEmpty does not claim an empty folder.
        Rows.Clear();
        HasMoreEntries = false;
        try
        {
            FilesetEntriesPage page = await _client.GetEntriesAsync(
                _fileset.FilesetID,
                CurrentPath,
                cancellationToken: CancellationToken.None);
            AddRows(page);
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            IsLoaded = false;
            await ReportAsync(ex, "Could not list this folder.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanLoadMore() => CanBrowse;

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private async Task LoadMoreAsync()
    {
        IsLoading = true;
        try
        {
            // The saved continuation asks for the page after the last one shown, and its rows are
            // appended.
            AddRows(await _client.GetEntriesAsync(
                _fileset.FilesetID, CurrentPath, _continuation, CancellationToken.None));
        }
        catch (Exception ex)
        {
            await ReportAsync(ex, "Could not list this folder.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void AddRows(FilesetEntriesPage page)
    {
        foreach (FilesetEntry entry in page.Entries)
        {
            Rows.Add(new FilesetEntryRow { Entry = entry, MenuCommand = ShowEntryMenuCommand });
        }

        // A null continuation marks the last page and turns further paging off.
        _continuation = page.Continuation;
        HasMoreEntries = page.Continuation.HasValue;
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task AddFilesAsync()
    {
        IEnumerable<FileResult>? picked = await FilePicker.Default.PickMultipleAsync(
            new PickOptions { PickerTitle = "Select files to add" });
        // Cancelling the picker gives null, and null entries are dropped, so both end here without
        // a batch.
        List<string>? names = picked?
            .Where(f => f is not null)
            .Select(f => f.FullPath)
            .ToList();
        if (names is null || names.Count == 0)
        {
            return;
        }

        // Into the folder being browsed, under the name each file has on disk.
        await RunTransfersAsync(
            [.. names.Select(p => CreateItem(p, Combine(CurrentPath, Path.GetFileName(p))))],
            []);
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task AddFolderAsync()
    {
        FolderPickerResult result = await FolderPicker.Default.PickAsync();
        if (!result.IsSuccessful || result.Folder is null)
        {
            return;
        }

        // The chosen folder lands in the current one under its own name; the tree is walked
        // off the main thread.
        string root = result.Folder.Path;
        string remoteRoot = Combine(CurrentPath, Path.GetFileName(root));
        List<string> folders = [];
        List<TransferItem> items = [];
        // The lists are filled only inside this task and are read only after the await, so they
        // are never touched from two threads at once.
        try
        {
            await Task.Run(() => CollectFolder(new DirectoryInfo(root), remoteRoot, folders, items));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A subfolder that cannot be read stops the walk before anything is sent.
            await ReportAsync(ex, "Could not read that folder.");
            return;
        }

        // A folder whose tree holds only subfolders also counts as having no files here, so
        // nothing is created for it.
        if (items.Count == 0)
        {
            StatusMessage = "That folder has no files.";
            return;
        }

        // Folders are created before the files, so empty ones exist too.
        await RunTransfersAsync(items, folders);
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task NewFolderAsync()
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return;
        }

        string? name = await page.DisplayPromptAsync(
            "New Folder",
            $"Create a folder in {PathDisplay}",
            accept: "Create",
            cancel: "Cancel",
            placeholder: null,
            maxLength: 255);
        // Blank or whitespace-only input counts as cancelling.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        await RunWithBatchAsync(
            async (batch, ct) =>
            {
                // A new folder holds no bytes, so the check asks for zero. It still runs, so an
                // over-limit fileset refuses even an empty folder.
                await _client.EnsureStorageAsync(_fileset.FilesetID, 0, ct);
                FilesetOperationResult created = await _client.CreateFolderAsync(
                    _fileset.FilesetID, Combine(CurrentPath, name.Trim()), ct);
                if (created.Status != FilesetOperationStatus.Ok)
                {
                    throw new FilesetServiceException(created.Message
                        ?? "The folder could not be created.");
                }

                batch.RecordFolderCreated();
            },
            "Could not create the folder.");
    }

    /// <summary>Walk one folder: record each directory and file beneath it, skipping links.</summary>
    private static void CollectFolder(DirectoryInfo directory, string remotePath, List<string> folders, List<TransferItem> items)
    {
        foreach (FileSystemInfo child in directory.EnumerateFileSystemInfos())
        {
            // A link is not followed or recorded: nothing behind it is a name of its own.
            if (child.LinkTarget is not null)
            {
                continue;
            }

            string childRemote = Combine(remotePath, child.Name);
            if (child is DirectoryInfo sub)
            {
                // Each directory is recorded before its contents are walked, so the list always
                // holds a parent before its children. The folders are created in that order later.
                folders.Add(childRemote);
                CollectFolder(sub, childRemote, folders, items);
            }
            else if (child is FileInfo file)
            {
                items.Add(new TransferItem
                {
                    LocalPath = file.FullName,
                    RemotePath = childRemote,
                    Size = file.Length,
                });
            }
        }
    }

    /// <summary>A transfer of one local file to a path in the fileset.</summary>
    private static TransferItem CreateItem(string localPath, string remotePath, DateTimeOffset? expectedModifiedUtc = null) =>
        new()
        {
            LocalPath = localPath,
            RemotePath = remotePath,
            Size = new FileInfo(localPath).Length,
            ExpectedModifiedUtc = expectedModifiedUtc,
        };

    /// <summary>Join a folder path and a name; the root is the empty path.</summary>
    private static string Combine(string folder, string name) =>
        folder.Length != 0 ? folder + "/" + name : name;

    /// <summary>
    /// Opens the menu for one entry: replace or delete a file, or delete a folder.
    /// </summary>
    /// <param name="row">The entry under the selection.</param>
    [RelayCommand]
    private async Task ShowEntryMenuAsync(FilesetEntryRow? row)
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        // The menu command has no CanExecute, so the modify gate is checked here instead.
        if (page is null || row is null || !CanModify)
        {
            return;
        }

        // A folder can only be deleted whole.
        string action;
        if (row.Entry.IsDirectory)
        {
            action = await page.DisplayActionSheetAsync(row.Name, "Cancel", "Delete");
        }
        else
        {
            action = await page.DisplayActionSheetAsync(row.Name, "Cancel", "Delete",
                "Replace…");
        }

        // These comparisons must match the button texts passed above exactly. A dismissed sheet
        // matches neither, so nothing happens.
        if (action == "Replace…")
        {
            await ReplaceAsync(row);
        }
        else if (action == "Delete")
        {
            await DeleteAsync(row);
        }
    }

    /// <summary>
    /// Replaces a file with one the person chooses.
    /// </summary>
    /// <param name="row">The entry being replaced.</param>
    private async Task ReplaceAsync(FilesetEntryRow row)
    {
        // Files only: a whole folder is added by deleting it and adding again.
        FileResult? picked = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = $"Select the replacement for {row.Name}",
        });
        if (picked is null)
        {
            return;
        }

        await RunTransfersAsync(
            [CreateItem(picked.FullPath, row.Entry.Path, row.Entry.ModifiedUtc)],
            [],
            changesExisting: true);
    }

    /// <summary>
    /// Delete one entry; the server deletes a folder and everything in it. Confirmed first.
    /// </summary>
    /// <param name="row">The entry to delete.</param>
    private async Task DeleteAsync(FilesetEntryRow row)
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return;
        }

        // Read first, so deleting approved data says what that costs.
        await RefreshStateAsync();

        // Approved or in-use data is confirmed once on the warning banner, the same as
        // adding files; only editable data gets the plain prompt.
        if (_state?.ImpactTier == FilesetImpactTier.Open)
        {
            string what = row.Entry.IsDirectory
                ? $"the folder “{row.Name}” and everything in it"
                : $"“{row.Name}”";
            if (!await page.DisplayAlertAsync("Delete", $"Permanently delete {what}? This cannot be undone.", "Delete", "Cancel"))
            {
                return;
            }
        }

        DeleteEntryItem item = new()
        {
            Path = row.Entry.Path,
            IsDirectory = row.Entry.IsDirectory,
            ExpectedModifiedUtc = row.Entry.IsDirectory ? null : row.Entry.ModifiedUtc,
        };
        // Opens its own batch — the management warning must be acknowledged the same way
        // for a delete as for an add, and the batch is what proves it.
        await RunWithBatchAsync(
            async (batch, ct) =>
            {
                // A null state (the read failed) counts as not Open. The delete then asks for an
                // acknowledgement rather than going ahead unasked.
                if (_state?.ImpactTier is not FilesetImpactTier.Open
                    && !await batch.AcknowledgeAsync(batch.Acknowledgement, ct))
                {
                    // Returning here deletes nothing, and the batch is still completed on the way
                    // out.
                    StatusMessage = "Nothing was deleted.";
                    return;
                }

                // One item goes in, so exactly one result is expected. Single throws on any other
                // count, and RunWithBatchAsync reports that as a failure.
                DeleteEntryResult result = (await _client.DeleteEntriesAsync(
                    _fileset.FilesetID, batch.Id, batch.Acknowledgement, [item], ct)).Single();

                // A stale delete is acknowledged once more against the new state and retried once.
                // A second stale result falls through to the failure below.
                if (result.Status == FilesetOperationStatus.StaleState)
                {
                    if (!await batch.AcknowledgeAsync(batch.Acknowledgement, ct))
                    {
                        StatusMessage = "Nothing was deleted.";
                        return;
                    }

                    result = (await _client.DeleteEntriesAsync(
                        _fileset.FilesetID, batch.Id, batch.Acknowledgement, [item], ct)).Single();
                }

                if (result.Status != FilesetOperationStatus.Ok)
                {
                    // The failure is recorded before throwing, so the batch's count includes it
                    // when it is completed.
                    batch.RecordFailure();
                    throw new FilesetServiceException(result.Message
                        ?? DescribeStatus(result.Status));
                }

                batch.RecordItemDeleted();
                StatusMessage = $"Deleted {row.Name}.";
            },
            "Could not delete this.");
    }

    /// <summary>The request moniker in the plural, because these lines always speak of several.</summary>
    private string Requests => _requestMoniker.Pluralize(true);

    /// <summary>Words for an operation status, naming requests under their own name.</summary>
    private string DescribeStatus(FilesetOperationStatus status) => status switch
    {
        FilesetOperationStatus.Conflict =>
            "It has changed since it was listed. Refresh and try again.",
        FilesetOperationStatus.Locked =>
            "It is in use, possibly by a workspace session.",
        FilesetOperationStatus.StaleState =>
            $"The {Requests} using this data changed again. Please try again.",
        _ => "The operation failed.",
    };

    /// <summary>Run the queue for the given items, surface its outcome, and refresh the list.</summary>
    /// <param name="changesExisting">True when the batch replaces something that is already in
    /// the fileset, so approved or in-use data asks first.</param>
    /// <param name="folders">Folders to create before the files are sent, so empty ones exist too.</param>
    private async Task RunTransfersAsync(
        IReadOnlyList<TransferItem> items,
        IReadOnlyList<string> folders,
        bool changesExisting = false)
    {
        _transferItems = items;
        TransferProgress = 0;

        await RunWithBatchAsync(
            async (batch, ct) =>
            {
                // Storage first: a request that would overflow is refused here, once,
                // rather than after any bytes have been sent.
                await _client.EnsureStorageAsync(
                    _fileset.FilesetID, items.Sum(i => i.Size), ct);

                // Replacing existing data asks first when that data is approved or in use.
                if (changesExisting)
                {
                    await RefreshStateAsync();

                    // As with deletes, a null state is treated as needing acknowledgement.
                    if (_state?.ImpactTier != FilesetImpactTier.Open
                        && !await batch.AcknowledgeAsync(batch.Acknowledgement, ct))
                    {
                        StatusMessage = "Nothing was changed.";
                        return;
                    }
                }

                // Folders are created in walk order, parents first. The first one that fails stops
                // the batch before any file is sent.
                foreach (string path in folders)
                {
                    // Cancellation is checked between folders. A folder created before the cancel
                    // stays in place.
                    ct.ThrowIfCancellationRequested();
                    FilesetOperationResult created = await _client.CreateFolderAsync(
                        _fileset.FilesetID, path, ct);
                    if (created.Status != FilesetOperationStatus.Ok)
                    {
                        throw new FilesetServiceException(
                            $"{path}: {created.Message ?? "the folder could not be created."}");
                    }

                    batch.RecordFolderCreated();
                }

                await _queue.RunAsync(_fileset.FilesetID, items, batch, ResolveConflictAsync,
                    () => MainThread.BeginInvokeOnMainThread(UpdateTransferSummary), ct);
                // Progress callbacks are posted to the main thread and may still be queued when
                // the queue finishes. This direct call makes sure the final counts are the ones
                // shown.
                UpdateTransferSummary();
                await ShowTransferResultsAsync();
            },
            "The transfer failed.");
    }

    /// <summary>Show how far along the running batch is, by bytes sent, and name the item in
    /// progress.</summary>
    private void UpdateTransferSummary()
    {
        int total = _transferItems.Count;
        int completed = _transferItems.Count(i => i.IsFinished);
        long totalBytes = _transferItems.Sum(i => i.Size);
        TransferItem? current = _transferItems.FirstOrDefault(
            i => !i.IsFinished && i.State != TransferItemState.Queued);

        // The byte share is used when any item has bytes. For example, items of 300 and 700 bytes
        // with 400 sent give 0.4. When every item is empty, the finished count is used instead, so
        // 1 of 2 gives 0.5. No items gives 0.
        TransferProgress = totalBytes > 0
            ? _transferItems.Sum(i => i.BytesSent) / (double)totalBytes
            : (total > 0 ? completed / (double)total : 0);
        string detail = current is null ? string.Empty
            : current.State switch
            {
                TransferItemState.Preparing => $" · {Path.GetFileName(current.LocalPath)} checking",
                TransferItemState.Saving => $" · {Path.GetFileName(current.LocalPath)} scanning and saving",
                _ => $" · {Path.GetFileName(current.LocalPath)} {(current.Size > 0 ? current.BytesSent * 100 / current.Size : 0)}%",
            };
        StatusMessage = $"Transfers: {completed} of {total}{detail}";
    }

    /// <summary>Report a batch's mixed outcome, naming what failed.</summary>
    private async Task ShowTransferResultsAsync()
    {
        int saved = _transferItems.Count(i => i.State == TransferItemState.Done);
        int skipped = _transferItems.Count(i => i.State == TransferItemState.Skipped);
        List<TransferItem> failed = _transferItems.Where(i => i.State == TransferItemState.Failed).ToList();
        StatusMessage = $"{saved} saved, {skipped} skipped, {failed.Count} failed.";

        if (failed.Count > 0 && Application.Current?.Windows.FirstOrDefault()?.Page is { } page)
        {
            // At most ten failures are listed. For example, 13 failures show ten lines and "…and 3
            // more."
            IEnumerable<string> lines = failed.Take(10)
                .Select(i => $"• {i.RemotePath}: {i.Message}");
            string more = failed.Count > 10
                ? $"\n…and {failed.Count - 10} more." : string.Empty;
            await page.DisplayAlertAsync(
                $"{failed.Count} Could Not Be Saved", string.Join("\n", lines) + more, "OK");
        }
    }

    /// <summary>Ask how to deal with one destination that already exists.</summary>
    /// <remarks>Called from the transfer loop, which is not on the main thread.</remarks>
    private Task<ConflictDecision> ResolveConflictAsync(TransferItem item) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
            {
                // With no window to ask in, the file is skipped and nothing is replaced.
                return ConflictDecision.Skip;
            }

            string action = await page.DisplayActionSheetAsync(
                $"{item.RemotePath} already exists.", "Skip", null,
                "Replace", "Replace all", "Skip all");
            return action switch
            {
                "Replace" => ConflictDecision.Replace,
                "Replace all" => ConflictDecision.ReplaceAll,
                "Skip all" => ConflictDecision.SkipAll,
                _ => ConflictDecision.Skip,
            };
        });

    /// <summary>
    /// Run <paramref name="work"/> against a fresh <see cref="ChangeBatch"/> with the busy
    /// panel up, refreshing on the way out — including out of cancellation or failure, so
    /// what is shown always matches the server.
    /// </summary>
    /// <param name="work">What to do, handed the batch so storage check, transfers and
    /// acknowledgement all share one identity.</param>
    /// <param name="failureContext">Headline for a failure other than cancellation.</param>
    private async Task RunWithBatchAsync(
        Func<ChangeBatch, CancellationToken, Task> work, string failureContext)
    {
        ChangeBatch batch = new(
            _client, _fileset.FilesetID, AcknowledgeImpactAsync, _logger);
        bool authorizationLost = false;
        // The source exists before IsBusy turns on, so the cancel command always has something to
        // cancel once it is enabled.
        _operationCts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            await work(batch, _operationCts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cancelled. Files already saved remain in place.";
        }
        catch (Exception ex)
        {
            int? status = IErrorHandler.FindApiException(ex)?.StatusCode;
            // A 401 or 403 marks the session as no longer allowed here. The refresh in finally is
            // then skipped rather than fetching rows again.
            authorizationLost = (HttpStatusCode?)status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
            await ReportAsync(ex, failureContext);
        }
        finally
        {
            // The batch is always completed, including after cancellation, a refused
            // acknowledgement or a failure. It is completed before IsBusy drops, so no new change
            // can start while this one is still open.
            await batch.CompleteAsync();
            // The source is nulled as well as disposed, so a late cancel request meets null
            // through the ?. call instead of a disposed source.
            _operationCts.Dispose();
            _operationCts = null;
            IsBusy = false;
            // Do not reload rows this user may no longer access.
            if (!authorizationLost)
            {
                await RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Cancelling is offered only while a change is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private async Task CancelOperationAsync()
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return;
        }

        bool keepGoing = await page.DisplayAlertAsync(
            "Cancel", "Stop now? Files that have already been saved will stay where they are.",
            "No, continue", "Yes, cancel");
        // The accept button is "No, continue", so true means carry on and only false cancels.
        if (!keepGoing)
        {
            _operationCts?.Cancel();
        }
    }

    /// <summary>Show a failure to the person compactly.</summary>
    private async Task ReportAsync(Exception ex, string context)
    {
        // This exception's message is already written for the person, so it is shown as is. Every
        // other exception goes to the shared handler under the context headline.
        if (ex is FilesetServiceException)
        {
            // Named already.
            StatusMessage = ex.Message;

            Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is not null)
            {
                await page.DisplayAlertAsync(context, ex.Message, "OK");
            }

            return;
        }

        StatusMessage = context;
        await _errorHandler.HandleAsync(ex, context);
    }

    /// <summary>
    /// Gets the person's decision to the server's warning. Runs on the main thread because it
    /// touches the window.
    /// </summary>
    private Task<ChangeAcknowledgement?> AcknowledgeImpactAsync(Guid batchId)
    {
        return MainThread.InvokeOnMainThreadAsync<ChangeAcknowledgement?>(async () =>
        {
            // The pressures may have changed since the list of entries was loaded.
            FilesetManagementState state = await _client.GetStateAsync(_fileset.FilesetID, CancellationToken.None);
            // The reason, confirmation and error are cleared once per acknowledgement, not on each
            // pass of the loop. A retry therefore keeps the reason the person already typed.
            WarningReason = string.Empty;
            WarningConfirmationText = string.Empty;
            WarningError = null;

            try
            {
                // Looping rather than recursing: a long session accumulates frames otherwise.
                while (true)
                {
                    // The header's copy of the state follows whichever state the banner is currently
                    // showing.
                    _state = state;
                    ShowWarning(state);
                    bool confirmed = await WaitForWarningAsync();
                    if (!confirmed)
                    {
                        IsWarningVisible = false;
                        return null;
                    }

                    // The acknowledgement names the state it answers, so an answer about an
                    // older state is refused as stale.
                    ChangeAcknowledgement acknowledgement = new()
                    {
                        Reason = WarningReason,
                        ImpactHash = state.ImpactHash,
                        ConfirmationText = WarningConfirmationText,
                    };
                    AcknowledgementResult result = await _client.AcknowledgeImpactAsync(
                        _fileset.FilesetID, batchId, acknowledgement, CancellationToken.None);
                    switch (result.Status)
                    {
                    case FilesetOperationStatus.Ok:
                        IsWarningVisible = false;
                        return acknowledgement;
                    // A stale answer comes back with the state the server now holds. The warning is
                    // shown again for that state, keeping the reason but clearing the typed
                    // confirmation, because the tier and the affected requests may differ.
                    case FilesetOperationStatus.StaleState when result.CurrentState is not null:
                        state = result.CurrentState;
                        WarningConfirmationText = string.Empty;
                        WarningError = result.Message;
                        continue;
                    // Any other refusal keeps the banner up with the server's message and re-reads the
                    // state before asking again. The loop ends only on Ok or when the person cancels.
                    default:
                        WarningError = result.Message ?? "The server did not accept this.";
                        state = await _client.GetStateAsync(
                            _fileset.FilesetID, CancellationToken.None);
                        break;
                    }
                }
            }
            catch
            {
                // A request that fails ends the acknowledgement, so the banner goes with it.
                IsWarningVisible = false;
                throw;
            }
        });
    }

    private void ShowWarning(FilesetManagementState state)
    {
        // Only ActiveOpen needs the typed name; every other tier shown here is treated as
        // approved.
        IsWarningCritical = state.ImpactTier == FilesetImpactTier.ActiveOpen;
        WarningRequests.Clear();
        foreach (FilesetAffectedRequest request in state.AffectedRequests)
        {
            // The expiry is shown as a short date in local time.
            string expires = request.ExpiresUtc is { } at
                ? $"expires {at.ToLocalTime():d}"
                : "no expiry";
            WarningRequests.Add(
                $"{request.Name} — {request.Status}, {expires}, "
                + "active team member".ToQuantity(request.ActiveTeamMembers));
        }

        if (IsWarningCritical)
        {
            WarningTitle = "This data is in active use";
            WarningMessage = $"Active {Requests} are using this {_moniker} now. Anyone working in them sees your change immediately, "
                + "files they have open can't be replaced, and their results may no longer be reproducible. There is no undo.";
            // The prompt names the same text ConfirmWarning compares against.
            WarningConfirmationPrompt = "Type " + _fileset.Id + " to confirm";
        }
        else
        {
            // The extra sentence appears only when at least one affected request is still within
            // its dates.
            bool anyWithinDates = state.AffectedRequests.Any(r => r.WithinDates);
            WarningTitle = "This data has been approved";
            WarningMessage =
                $"This {_moniker} was approved for the {Requests} below. Earlier results may no longer be reproducible, and " +
                $"there is no undo.{(anyWithinDates ? $" An archived {_requestMoniker} still within its dates keeps its workspace link, so people may see this change." : string.Empty)}";

            WarningConfirmationPrompt = string.Empty;
        }

        IsWarningVisible = true;
    }

    /// <summary>Block until the visible warning is answered.</summary>
    private Task<bool> WaitForWarningAsync()
    {
        // Each warning gets a new completion source, which replaces the previous one. Confirm and
        // Cancel always answer the newest warning.
        _warningResult = new TaskCompletionSource<bool>();
        return _warningResult.Task;
    }
}

using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatix.DESC.Client.Proxies.Upload;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

namespace Mivatix.DESC.Client;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Cancelled differs from Idle only in the button text it produces.
    /// </summary>
    public enum LoginState
    {
        Idle,
        Authenticating,
        Cancelled
    }

    private readonly DiagnosticsPanelViewModel _panel;
    private readonly ISettingsService _settings;
    private readonly ILogger _logger;

    /// <summary>Cancels the authentication attempt currently in flight, if any.</summary>
    private CancellationTokenSource? _authCts;

    public LoginViewModel(DiagnosticsPanelViewModel panel, ISettingsService settings, ILoggerFactory loggerFactory)
    {
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonText))]
    [NotifyPropertyChangedFor(nameof(IsAuthenticating))]
    public partial LoginState State { get; set; }

    public string ButtonText => State switch
    {
        LoginState.Authenticating => "Cancel",
        LoginState.Cancelled => "Try Again",
        _ => "Sign In"
    };

    /// <summary>True while the Entra ID browser sign-in is still pending.</summary>
    public bool IsAuthenticating => State == LoginState.Authenticating;

    /// <summary>
    /// Null when no endpoint address is configured.
    /// </summary>
    public string? EndpointDisplay => _settings.EndpointAddress?.Host;

    /// <summary>
    /// Startup path: if a cached Entra ID session exists, connect without showing the sign-in prompt.
    /// Any failure is logged and falls through to the normal sign-in button flow.
    /// </summary>
    public async Task TrySilentSignInAsync()
    {
        // Skips silent sign-in if a button-driven attempt is already running or the user has
        // cancelled one.
        if (Application.Current is not App app || State != LoginState.Idle)
            return;

        using var cts = new CancellationTokenSource();
        _authCts = cts;
        State = LoginState.Authenticating;

        try
        {
            // Short-circuits: the update check runs only after a successful silent sign-in, and
            // bootstrap runs only when not blocked. A false result leaves the normal sign-in
            // button.
            if (await app.TrySilentSignInAsync(cts.Token) &&
                !await IsBlockedByMandatoryUpdateAsync(app, cts.Token))
                await app.BootstrapAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            State = LoginState.Cancelled;
        }
        catch (Exception ex)
        {
            // Swallowed so startup continues. The finally block returns the state to Idle and the
            // sign-in button.
            _logger.LogWarning(ex, "Silent sign-in failed.");
        }
        finally
        {
            _authCts = null;
            // Only an attempt still marked Authenticating is reset. A Cancelled state from the
            // catch survives, so the button reads "Try Again".
            if (State == LoginState.Authenticating)
                State = LoginState.Idle;
        }
    }

    /// <summary>
    /// AllowConcurrentExecutions lets a second press run while the first attempt is still awaiting.
    /// Without it the command reports it cannot execute during that time, so the button that
    /// doubles as Cancel would be disabled.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task LoginAsync()
    {
        // While authenticating, the button doubles as a Cancel: it tears down the stuck browser flow.
        if (State == LoginState.Authenticating)
        {
            _authCts?.Cancel();
            return;
        }

        if (Application.Current is not App app)
            return;

        using var cts = new CancellationTokenSource();
        _authCts = cts;
        State = LoginState.Authenticating;
        // Hides any panel left from an earlier attempt so it can't outlive a new one.
        _panel.Close();

        try
        {
            // Signing in is disallowed while a required update is pending.
            if (await IsBlockedByMandatoryUpdateAsync(app, cts.Token))
                return;

            await app.BootstrapAsync(cts.Token);
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            _logger.LogDebug(ex, "Authentication cancelled.");
            State = LoginState.Cancelled;
        }
        catch (OperationCanceledException)
        {
            State = LoginState.Cancelled;
        }
        catch (MsalException ex)
        {
            _logger.LogWarning(ex, "Sign-in failed.");
            State = LoginState.Idle;
            _panel.Open("Sign-In Failed", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error.");
            State = LoginState.Idle;
            // The innermost exception's message is shown, which is usually more specific than a
            // wrapper's.
            _panel.Open("Unexpected Error", ex.GetBaseException().Message);
        }
        finally
        {
            // Clearing happens in finally, before the using declaration disposes cts. A Cancel
            // press after the attempt ends therefore finds null rather than a disposed source.
            _authCts = null;
            // Whatever the outcome, the attempt is no longer in flight.
            if (State == LoginState.Authenticating)
                State = LoginState.Idle;
        }
    }

    /// <summary>
    /// True when the service requires a newer Uploader (the cached update check is mandatory) and
    /// signing in is therefore disallowed. Waits briefly for an in-flight check — a fresh launch has
    /// one racing the modal — so the button can't be raced. Already logged/paneled when it returns true.
    /// </summary>
    private async Task<bool> IsBlockedByMandatoryUpdateAsync(App app, CancellationToken ct)
    {
        var update = await app.WaitForUpdateCheckAsync(ct);
        // No check result, or a non-mandatory one, never blocks sign-in.
        if (update == null || !update.IsMandatory)
            return false;

        _logger.LogWarning("Sign-in blocked: mandatory update {Latest} available (running {Current}).",
            update.LatestVersion, update.CurrentVersion);
        _panel.Open("Update Required",
            $"Version {update.LatestVersion} is a required update — you have {update.CurrentVersion}. " +
            "Download it using the banner at the top of the window, then restart the app.");
        return true;
    }
}

/// <summary>
/// The header shortcut that appears while maintenance is upcoming or in progress — parallel to the
/// update indicator: hidden when there's nothing to show, and with a details button that pops an
/// alert explaining the current event(s).
///
/// The event list is refreshed from the Upload API — not fixed at startup — so an event added or
/// changed while the app is running still shows up. Two cadences: a slow refresh normally (new events
/// appear within ~10 minutes) and a faster one once maintenance is actually underway, so the moment the
/// service comes back online the indicator notices it has ended. The next refresh is aligned to the
/// earliest remaining event start, so the indicator also appears near the exact moment a window opens
/// even if an intermediate refresh isn't due yet. Uploading and searching are locked out while an event
/// is in progress.
/// </summary>
public partial class MaintenanceIndicatorViewModel : ObservableObject
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan LockedRefreshInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Added to the next-start-aligned refresh delay so the refresh lands just after — not just before —
    /// the window opens; otherwise a window that has just opened could go unnoticed for up to the
    /// 10-minute steady-state interval.
    /// </summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(5);

    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private IDispatcherTimer? _timer;
    private IReadOnlyList<MaintenanceEvent> _upcoming = [];
    private IReadOnlyList<MaintenanceEvent> _inProgress = [];

    public MaintenanceIndicatorViewModel(IServiceProvider services, ILoggerFactory loggerFactory)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    /// <summary>True while maintenance is underway (the window is both visible and locking down the app).</summary>
    [ObservableProperty]
    public partial bool IsInProgress { get; set; }

    [ObservableProperty]
    public partial string? ToolTip { get; set; }

    [ObservableProperty]
    public partial string? LockoutMessage { get; set; }

    /// <summary>
    /// Begins the periodic refresh. Called once at shell startup.
    /// </summary>
    public void Start(IDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);

        // A repeated Start is ignored, so only one timer and one tick handler ever exist.
        if (_timer != null)
            return;

        _timer = dispatcher.CreateTimer();
        // The timer fires once per arming, and every refresh re-arms it through ScheduleNext so
        // each delay can differ.
        _timer.IsRepeating = false;
        _timer.Tick += OnTimerTick;
        // The first refresh runs immediately rather than waiting a full interval.
        _ = RefreshAsync();
    }

    public void Stop()
    {
        if (_timer == null)
            return;

        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        _timer = null;
    }

    private async void OnTimerTick(object? sender, EventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // Track whether this cycle actually reached the service: a transient failure keeps the
        // last known list rather than collapsing the indicator into its no-event state.
        bool fetched = false;

        try
        {
            // Resolved on every refresh, not held, so each cycle gets the client from the
            // container.
            var client = _services.GetRequiredService<Proxies.Upload.IClient>();
            var result = await client.ApiUploadMaintenanceAsync();

            if (result.Success)
            {
                // Sorting by start keeps GetNotStarted earliest first, which the details alert
                // relies on for its order.
                _upcoming = (result.Data ?? []).OrderBy(e => e.StartUtc).ToList();
                fetched = true;
            }
            else
            {
                _logger.LogWarning("Could not refresh upcoming maintenance events: {Error}", result.Error?.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not refresh upcoming maintenance events; keeping the last known list ({Count}).", _upcoming.Count);
        }

        var now = DateTimeOffset.UtcNow;
        // After a failed fetch, events in the last known list whose start has passed are treated as still
        // in progress, even past their scheduled end: maintenance may be overrunning while the service is
        // unreachable. The indicator and the faster cadence stay until a successful fetch reconciles it.
        _inProgress = fetched
            ? _upcoming.Where(e => e.StartUtc <= now && e.EndUtc > now).ToList()
            : _upcoming.Where(e => e.StartUtc <= now).ToList();

        Apply(now);
        ScheduleNext(now);
    }

    /// <summary>
    /// Re-arms the timer: normally the regular cadence, but never longer than the time until the earliest
    /// known event start (plus a small grace), so the indicator appears the moment a window opens rather than
    /// up to a full interval later.
    /// </summary>
    private void ScheduleNext(DateTimeOffset nowUtc)
    {
        // After Stop the timer is null, so a refresh still in flight does not re-arm it.
        if (_timer == null)
            return;

        // This reads IsInProgress as Apply just set it, so RefreshAsync must call Apply before
        // ScheduleNext or the cadence would lag one cycle behind.
        var interval = IsInProgress ? LockedRefreshInterval : RefreshInterval;

        // Align to the next *future* event start across all upcoming events: a window due to open within
        // the interval also needs a near-term refresh. (Alignment is to the start only: the end of an
        // in-progress window is caught by the faster interval above.)
        var nextStart = _upcoming.Where(e => e.StartUtc > nowUtc).Select(e => (DateTimeOffset?)e.StartUtc).Min();
        if (nextStart is { } start)
        {
            // For example, at 12:00:00 with the next start at 12:03:00, the refresh is due in
            // 3m05s. With the next start at 12:20:00, the computed 20m05s loses to the 10-minute
            // interval.
            var untilStart = start - nowUtc + StartGrace;
            if (untilStart < interval)
                interval = untilStart;
        }

        _timer.Interval = interval;
        _timer.Start();
    }

    /// <summary>
    /// Shows the indicator while anything is in progress or still to come: once a started event has ended
    /// and nothing else remains, the indicator resets to its default not-visible, no-event state (and stops
    /// the faster refresh cadence with it; the steady cadence then probes for newly added events).
    /// </summary>
    private void Apply(DateTimeOffset nowUtc)
    {
        var notStarted = GetNotStarted(nowUtc);

        LockoutMessage = _inProgress.Count > 0 ? FormatLockoutMessage(_inProgress, nowUtc) : null;
        ToolTip = _inProgress.Count > 0 ? "Maintenance in progress" : "Scheduled maintenance";
        IsVisible = _inProgress.Count > 0 || notStarted.Count > 0;

        // The app-wide lockout changes here too — e.g. a pending event starting while the app is
        // running — so the log records every transition.
        var blocked = _inProgress.Count > 0;
        // The comparison reads the previous IsInProgress, so it must stay before the assignment
        // below or no transition would ever be logged.
        if (IsInProgress != blocked)
            _logger.LogInformation(blocked
                ? "Maintenance in progress; locking out uploads and searches."
                : "Maintenance over; uploads and searches unlocked.");

        IsInProgress = _inProgress.Count > 0;
    }

    /// <summary>Events that have not yet started, earliest first (the cache is sorted by start).</summary>
    private List<MaintenanceEvent> GetNotStarted(DateTimeOffset nowUtc) => _upcoming.Where(e => e.StartUtc > nowUtc).ToList();

    [RelayCommand]
    private async Task ShowDetailsAsync()
    {
        // The alert needs the first window's page. Without one, the details are not shown.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not Page page)
            return;

        var notStarted = GetNotStarted(DateTimeOffset.UtcNow);
        // The list may have emptied since the indicator was shown, in which case no alert is
        // shown.
        if (_inProgress.Count == 0 && notStarted.Count == 0)
            return;

        var details = new System.Text.StringBuilder();

        foreach (var e in _inProgress)
            AppendEvent(details, e, $"{e.Title} (in progress)");

        foreach (var e in notStarted)
            AppendEvent(details, e, e.Title);

        details.Append(IsInProgress
            ? "Searching and uploading are disabled until maintenance is over."
            : "DESC will be unavailable during this time. Don't start an upload that won't finish beforehand.");

        await page.DisplayAlertAsync(IsInProgress ? "Maintenance in Progress" : "Scheduled Maintenance",
            details.ToString(), "OK");
    }

    private static void AppendEvent(System.Text.StringBuilder details, MaintenanceEvent e, string heading)
    {
        details.AppendLine(heading);
        details.AppendLine(FormatWindow(e));

        if (!string.IsNullOrWhiteSpace(e.Description))
            details.AppendLine(e.Description.Trim());

        details.AppendLine();
    }

    /// <summary>
    /// The message the app-wide lockout shows: why, when it should lift (in local time, with a zone
    /// label), and what to do meanwhile — leave the app open and let it recover, or close it and come
    /// back later.
    /// </summary>
    private static string FormatLockoutMessage(IReadOnlyList<MaintenanceEvent> inProgress, DateTimeOffset nowUtc)
    {
        // The lockout message promises the latest end among overlapping in-progress events.
        var lastEndUtc = inProgress.Max(e => e.EndUtc);
        var lastEnd = lastEndUtc.LocalDateTime;
        // "t" gives the short time alone when the end falls today, and "f" adds the full date
        // otherwise.
        var endTime = lastEnd.ToString(lastEnd.Date == DateTime.Today ? "t" : "f") + " " + TimeZoneLabel.For(lastEndUtc);

        var message = new System.Text.StringBuilder();
        foreach (var e in inProgress)
            message.AppendLine($"{e.Title}: {FormatWindow(e)}");
        message.AppendLine();

        // This branch is reached only after a failed fetch. A successful fetch keeps only events
        // whose end is still ahead, so lastEndUtc is then always later than nowUtc.
        if (lastEndUtc <= nowUtc)
        {
            // Past the scheduled end but not yet back: don't promise a fixed time — just say what's
            // happening and what to do.
            message.Append($"Maintenance was scheduled to end at {endTime}, but DESC isn't responding yet, so searching and uploading are still disabled. ");
            message.Append("You can leave the Uploader open; it will unlock by itself once DESC is back. ");
        }
        else
        {
            message.Append($"DESC is offline for scheduled maintenance until about {endTime}, so searching and uploading are disabled. ");
            message.Append("You can leave the Uploader open; it will unlock by itself shortly after maintenance ends. ");
        }

        message.Append("Or close it and try again later.");

        return message.ToString();
    }

    /// <summary>
    /// Formats a maintenance window in the user's local time, on one line, with the zone label shown
    /// for both endpoints only when they resolve differently (e.g. a window across a DST boundary).
    /// A window sharing a start and end zone gets the label once, after the end time.
    /// </summary>
    private static string FormatWindow(MaintenanceEvent e)
    {
        var start = e.StartUtc.LocalDateTime;
        var end = e.EndUtc.LocalDateTime;
        // An end on the same local date as the start shows only its time, so the date is not
        // repeated.
        var endTime = end.ToString(end.Date == start.Date ? "t" : "f");
        var startDate = start.ToString("f");
        var startZone = TimeZoneLabel.For(e.StartUtc);
        var endZone = TimeZoneLabel.For(e.EndUtc);

        return startZone == endZone
            ? $"{startDate} to {endTime} {endZone}"
            : $"{startDate} {startZone} to {endTime} {endZone}";
    }
}

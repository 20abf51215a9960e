/*
 * Drives three rules behind the Main page's jobs without a server: how a split zip's segment files
 * are found and ordered, how the non-public upload routine labels each part and spreads progress
 * over their total size, how the maintenance indicator reschedules its timer and locks the page,
 * and how a timeout scope overrides the client's per-attempt timeout. The nested doubles run
 * dispatcher work, timer ticks and posted callbacks inline, so every step can be driven and
 * observed from the test thread.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix.DESC.Client;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Microsoft.Identity.Client;

namespace App.Tests;

/// <summary>The rules the Main page's jobs rest on: the upload's parts, the maintenance schedule, the timeout scope.</summary>
public sealed class MainRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose removes it with everything in it.
    /// </summary>
    private readonly DirectoryInfo _work = Directory.CreateTempSubdirectory("desc-rules-");

    public void Dispose() => _work.Delete(recursive: true);

    [Fact]
    public void ZipFileChunks_lists_the_segments_in_order_without_the_zip_or_other_archives()
    {
        // Written out of order and with decoys: the zip itself, a segment of another archive and a
        // same-named text file must all be left out.
        foreach (string name in new[] { "pkg.z10", "pkg.z02", "pkg.zip", "pkg.z01", "other.z01", "pkg.txt" })
            File.WriteAllText(Path.Combine(_work.FullName, name), name);

        var chunks = new FileInfo(Path.Combine(_work.FullName, "pkg.zip")).ZipFileChunks();

        Assert.Equal(["pkg.z01", "pkg.z02", "pkg.z10"], chunks.Select(c => c.Name));
    }

    /// <summary>The order of the parts and their joining are shown by the Main page's job test.</summary>
    [Fact]
    public async Task Upload_names_each_parts_type_and_counts_progress_over_all_parts()
    {
        // Segments of 3000 and 5000 bytes and a 2000-byte zip make 10000 in all; progress before
        // each part is the bytes already sent over that total.
        long[] sizes = [3000, 5000, 2000];
        string[] names = ["pkg.z01", "pkg.z02", "pkg.zip"];
        for (int i = 0; i < names.Length; i++)
            File.WriteAllBytes(Path.Combine(_work.FullName, names[i]), new byte[(int)sizes[i]]);

        // Declared before construction because the recording client's progress callback captures
        // it; the callback is only read once the upload runs, after the assignment.
        MainViewModel vm = null!;
        var client = new RecordingClient(() => vm.ProgressValue);
        var services = new ServiceCollection().BuildServiceProvider();
        vm = new MainViewModel(client, new NoAuth(), new NoErrors(), NullLoggerFactory.Instance, services,
            new UpdateBannerViewModel(NullLoggerFactory.Instance), new MaintenanceIndicatorViewModel(services, NullLoggerFactory.Instance))
        {
            IsKeyboardNavigating = true,
            SelectedItem = new Fileset { Id = "ABC12", FilesetID = Guid.NewGuid() },
        };

        // Progress reports run where they are raised, so each value is in place when the next part starts.
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        // The routine is looked up by name, so renaming it or changing its parameters fails here
        // at run time, not at compile time.
        var upload = typeof(MainViewModel).GetMethod("StreamZipToApiAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await (Task)upload.Invoke(vm, [new FileInfo(Path.Combine(_work.FullName, "pkg.zip")), CancellationToken.None])!;

        Assert.Equal(["application/octet-stream", "application/octet-stream", "application/zip"], client.Parts.Select(p => p.Type));
        // Traced: the first part starts at 0.0001 rather than 0, the second after 3000 of 10000
        // bytes is 0.3, the third after 8000 is 0.8, and the last 2000 bring it to 1.0.
        Assert.Equal([0.0001, 0.3, 0.8], client.Parts.Select(p => Math.Round(p.ProgressBefore, 4)));
        Assert.Equal(1.0, vm.ProgressValue);
    }

    [Fact]
    public void Maintenance_refresh_follows_the_next_start_locks_while_in_progress_and_keeps_the_list_when_a_refresh_fails()
    {
        var now = DateTimeOffset.UtcNow;
        var client = new MaintenanceClient { Events = [Event(now.AddMinutes(3), now.AddHours(1))] };
        var vm = new MaintenanceIndicatorViewModel(new ServiceCollection().AddSingleton<IClient>(client).BuildServiceProvider(), NullLoggerFactory.Instance);
        var dispatcher = new ManualDispatcher();

        // Start takes its timer from the dispatcher and refreshes at once, so the flags are set
        // before any tick.
        vm.Start(dispatcher);
        Assert.True(vm.IsVisible && !vm.IsInProgress);
        // The next start is three minutes away, so the timer is aimed a few seconds past it.
        Assert.InRange(dispatcher.Timer.Interval, TimeSpan.FromSeconds(182), TimeSpan.FromSeconds(185));

        client.Events = [Event(now.AddMinutes(20), now.AddHours(1))];
        dispatcher.Timer.Fire();
        // A start 20 minutes away is further than 10 minutes, so the interval is held at 10
        // minutes.
        Assert.Equal(TimeSpan.FromMinutes(10), dispatcher.Timer.Interval);

        client.Events = [Event(now.AddMinutes(-1), now.AddMinutes(30))];
        // An event that began a minute ago is running: the page locks, the message begins with the
        // event's title, and polling drops to every 5 minutes.
        dispatcher.Timer.Fire();
        Assert.True(vm.IsInProgress);
        Assert.Contains("Storage upgrade: ", vm.LockoutMessage);
        Assert.Equal(TimeSpan.FromMinutes(5), dispatcher.Timer.Interval);

        client.Events = null;
        // A null list makes the fake client throw, and the failed refresh leaves the lockout in
        // place rather than clearing it.
        dispatcher.Timer.Fire();
        Assert.True(vm.IsInProgress);

        client.Events = [];
        // An empty answer is a successful refresh with nothing scheduled, so everything clears and
        // polling returns to 10 minutes.
        dispatcher.Timer.Fire();
        Assert.False(vm.IsVisible || vm.IsInProgress);
        Assert.Null(vm.LockoutMessage);
        Assert.Equal(TimeSpan.FromMinutes(10), dispatcher.Timer.Interval);
    }

    [Fact]
    public async Task A_timeout_scope_gives_its_requests_longer_than_the_clients_attempt_timeout()
    {
        var services = new ServiceCollection();
        services.AddHttpClient("api")
                .ConfigurePrimaryHttpMessageHandler(() => new SlowHandler(TimeSpan.FromMilliseconds(700)))
                .AddInteractiveApiResilience(TimeSpan.FromMilliseconds(250));
        var client = new Client(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("api")) { BaseUrl = "http://127.0.0.1:9/" };

        // Each attempt is cut at 250 ms while the handler needs 700 ms, so the call fails with
        // Polly's timeout rejection.
        await Assert.ThrowsAsync<Polly.Timeout.TimeoutRejectedException>(() => client.ApiUploadWhoamiAsync());
        // Inside the scope each attempt and the whole request get 10 seconds with no retry, so the
        // same call now returns the handler's data.
        using (RequestTimeoutScope.Begin(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), disableRetry: true))
            Assert.Equal("Alice", (await client.ApiUploadWhoamiAsync()).Data);
    }

    private static MaintenanceEvent Event(DateTimeOffset start, DateTimeOffset end) =>
        new() { Title = "Storage upgrade", StartUtc = start, EndUtc = end };

    /// <summary>
    /// Pairs each part's content type with the progress read before its stream is drained, showing
    /// what earlier parts contributed.
    /// </summary>
    private sealed class RecordingClient(Func<double> progress) : Client(new HttpClient())
    {
        public List<(string Type, double ProgressBefore)> Parts { get; } = [];

        public override async Task<ApiResponse<string>> ApiUploadPartialAsync(Guid filesetId, FileParameter file, string sessionId, CancellationToken cancellationToken = default)
        {
            double before = progress();
            await file.Data.CopyToAsync(Stream.Null, cancellationToken);
            Parts.Add((file.ContentType, before));
            return new ApiResponse<string> { Success = true, Data = "session" };
        }

        public override Task<ApiResponse<bool>> ApiUploadPartialCompleteAsync(Guid filesetId, string sessionId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ApiResponse<bool> { Success = true, Data = true });
    }

    /// <summary>
    /// A null Events throws HttpRequestException as an unreachable server would; otherwise the
    /// current list is returned, so answers can change between ticks.
    /// </summary>
    private sealed class MaintenanceClient() : Client(new HttpClient())
    {
        public ICollection<MaintenanceEvent>? Events { get; set; }

        public override Task<ApiResponse<ICollection<MaintenanceEvent>>> ApiUploadMaintenanceAsync(CancellationToken cancellationToken = default) =>
            Events is null
                ? throw new HttpRequestException("DESC is not answering.")
                : Task.FromResult(new ApiResponse<ICollection<MaintenanceEvent>> { Success = true, Data = Events });
    }

    private sealed class SlowHandler(TimeSpan delay) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(delay, cancellationToken);
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("""{"success":true,"data":"Alice"}""") };
        }
    }

    /// <summary>
    /// Runs every dispatched action inline and hands out a single ManualTimer, so the test can fire
    /// ticks and read the interval the view model set.
    /// </summary>
    private sealed class ManualDispatcher : IDispatcher
    {
        public ManualTimer Timer { get; } = new();
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) => Dispatch(action);
        public IDispatcherTimer CreateTimer() => Timer;
    }

    private sealed class ManualTimer : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        public void Fire() => Tick?.Invoke(this, EventArgs.Empty);
    }

    private sealed class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// Runs the callback at once on the calling thread with this context current, so nested
        /// posts also run inline; the outer context comes back even if the callback throws.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
            SynchronizationContext? outer = Current;
            SetSynchronizationContext(this);
            try
            {
                d(state);
            }
            finally
            {
                SetSynchronizationContext(outer);
            }
        }
    }

    private sealed class NoAuth : IAuthService
    {
        public Task<AuthenticationResult> GetAccessTokenAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> TrySignInSilentlyAsync(CancellationToken ct) => Task.FromResult(false);
        public Task SignOutAsync() => Task.CompletedTask;
    }

    private sealed class NoErrors : IErrorHandler
    {
        /// <summary>
        /// Rethrows instead of handling, so any error the view model routes here fails the test.
        /// </summary>
        public Task HandleAsync(Exception exception, string? context = null, bool throwException = false) => throw exception;
        public Task HandleUnhandledAsync(Exception exception, string? context = null) => throw exception;
    }
}

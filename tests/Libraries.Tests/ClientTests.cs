/*
 * Tests the client library's helpers directly: ApiResult sorts a call's outcome into Ok, Problem,
 * Failure or cancelled; the two resilience pipelines are checked by counting attempts in a fake
 * handler; a timeout scope nests and restores; and the time zone label and JSON resolver choice
 * get fixed inputs. No HTTP client leaves the process, since each sits over a fake primary
 * handler.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Mivatix.DESC.Client;
using Polly.Timeout;

namespace Libraries.Tests;

/// <summary>
/// Two problem shapes with the same fields, so a thrown problem of the wrong type can be told from
/// the expected one.
/// </summary>
public record TestProblem(string Type, string Title, int? Status, string Detail, string Instance) : IProblemDetails;
public record OtherProblem(string Type, string Title, int? Status, string Detail, string Instance) : IProblemDetails;

public class TestApiException<T>(int status, T result) : Exception("api"), IApiException<T>
{
    public int StatusCode => status;
    public string Response => "";
    public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; } = new Dictionary<string, IEnumerable<string>>();
    public T Result => result;
}

public class ApiResultTests
{
    static readonly TestProblem Problem = new("t", "title", 400, "bad", "/x");

    static Task<ApiResult<int, TestProblem>> Invoke(Func<CancellationToken, Task<int>> call, CancellationToken token = default) =>
        ApiResult.InvokeAsync<int, TestProblem>(call, NullLogger.Instance, token);

    [Fact]
    public async Task InvokeAsync_maps_success_to_Ok()
    {
        var result = await Invoke(_ => Task.FromResult(42));
        Assert.True(result.TryOk(out var value));
        Assert.Equal(42, value);
        Assert.False(result.TryProblem(out _) || result.TryFailure(out _) || result.IsCancelled);
        // The overload without a value maps a completed Task to Ok as well.
        Assert.True((await ApiResult.InvokeAsync<TestProblem>(_ => Task.CompletedTask, NullLogger.Instance, default)).IsOk);
    }

    /// <summary>
    /// Only an API exception whose result is a TestProblem becomes Problem; a different problem
    /// type, a network error and a cancellation the caller did not ask for all become Failure.
    /// </summary>
    public static TheoryData<Exception, string> Errors => new()
    {
        { new TestApiException<TestProblem>(400, Problem), "Problem" },
        { new TestApiException<OtherProblem>(409, new("o", "o", 409, "o", "o")), "Failure" },
        { new HttpRequestException("down"), "Failure" },
        { new OperationCanceledException(), "Failure" },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public async Task InvokeAsync_maps_errors(Exception error, string expected)
    {
        var result = await Invoke(_ => throw error);
        // The case's type name is compared as text, so renaming a result class changes these
        // cases.
        Assert.Equal(expected, result.GetType().Name);
        // Problem holds the very result object thrown, and Failure the very exception.
        if (result.TryProblem(out var problem)) Assert.Same(Problem, problem);
        else Assert.True(result.TryFailure(out var ex) && ex == error);

        var plain = await ApiResult.InvokeAsync<TestProblem>(_ => throw error, NullLogger.Instance, default);
        Assert.Equal(expected, plain.GetType().Name);
    }

    [Fact]
    public async Task InvokeAsync_is_cancelled_only_when_callers_token_is()
    {
        using var cts = new CancellationTokenSource();
        // The call cancels the caller's source itself and then waits without limit until its token
        // fires, so the result is IsCancelled and not a failure.
        var result = await Invoke(async t => { cts.Cancel(); await Task.Delay(-1, t); return 1; }, cts.Token);
        Assert.True(result.IsCancelled);
        Assert.False(result.TryFailure(out _));
        // An already cancelled token gives the same answer for the overload without a value.
        var plain = await ApiResult.InvokeAsync<TestProblem>(t => Task.FromCanceled(t), NullLogger.Instance, new CancellationToken(true));
        Assert.True(plain.IsCancelled);
    }

    [Fact]
    public async Task InvokeAsync_rejects_null_arguments()
    {
        await Assert.ThrowsAsync<ArgumentNullException>(() => Invoke(null!));
        await Assert.ThrowsAsync<ArgumentNullException>(() => ApiResult.InvokeAsync<TestProblem>(_ => Task.CompletedTask, null!, default));
    }
}

public class ResilienceTests
{
    /// <summary>
    /// Counts attempts with Interlocked.Increment and passes the 1-based count to the reply
    /// function, so each attempt can be answered differently.
    /// </summary>
    sealed class FakeHandler(Func<int, CancellationToken, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        public int Attempts;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            respond(Interlocked.Increment(ref Attempts), token);
    }

    /// <summary>
    /// Builds a named client over the fake handler with one of the two pipelines, passing the
    /// optional attempt and total timeouts, and returns the provider so the resulting options can
    /// be read.
    /// </summary>
    static (HttpClient, FakeHandler, IServiceProvider) Client(bool background, Func<int, CancellationToken, Task<HttpResponseMessage>> respond,
        TimeSpan? attempt = null, TimeSpan? total = null)
    {
        var handler = new FakeHandler(respond);
        var services = new ServiceCollection();
        var builder = services.AddHttpClient("x").ConfigurePrimaryHttpMessageHandler(() => handler);
        if (background) builder.AddBackgroundApiResilience(attempt, total); else builder.AddInteractiveApiResilience(attempt, total);
        // PostConfigure runs after the extension's own setup of the x-standard options, so retries
        // start at once and the tests do not wait between attempts.
        services.PostConfigure<HttpStandardResilienceOptions>("x-standard", o => o.Retry.Delay = TimeSpan.Zero);
        var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<IHttpClientFactory>().CreateClient("x");
        client.BaseAddress = new Uri("http://127.0.0.1/");
        return (client, handler, provider);
    }

    static Func<int, CancellationToken, Task<HttpResponseMessage>> Status(HttpStatusCode code) =>
        (_, _) => Task.FromResult(new HttpResponseMessage(code));

    /// <summary>
    /// Holds 30 seconds unless its token is cancelled, so a quick end proves a timeout cut it.
    /// </summary>
    static async Task<HttpResponseMessage> Slow(CancellationToken token)
    {
        await Task.Delay(TimeSpan.FromSeconds(30), token);
        return new HttpResponseMessage(HttpStatusCode.OK);
    }

    /// <summary>
    /// Interactive gives 503 three attempts and 500 only one; background gives 503 four. The last
    /// response is returned, not thrown.
    /// </summary>
    [Theory]
    [InlineData(false, HttpStatusCode.ServiceUnavailable, 3)]
    [InlineData(false, HttpStatusCode.InternalServerError, 1)]
    [InlineData(true, HttpStatusCode.ServiceUnavailable, 4)]
    public async Task Retries_transient_statuses_only(bool background, HttpStatusCode code, int attempts)
    {
        var (client, handler, _) = Client(background, Status(code));
        var response = await client.GetAsync("a");
        Assert.Equal(code, response.StatusCode);
        Assert.Equal(attempts, handler.Attempts);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public async Task Only_HttpRequestException_is_retried(bool httpError, int attempts)
    {
        // An HttpRequestException is tried three times; any other exception ends the request after
        // one.
        var (client, handler, _) = Client(false, (_, _) => throw (httpError ? new HttpRequestException("down") : new InvalidOperationException()));
        await Assert.ThrowsAnyAsync<Exception>(() => client.GetAsync("a"));
        Assert.Equal(attempts, handler.Attempts);
    }

    [Fact]
    public async Task DisableRetry_key_wins()
    {
        var (client, handler, _) = Client(false, Status(HttpStatusCode.ServiceUnavailable));
        var request = new HttpRequestMessage(HttpMethod.Get, "a");
        // The request-level key turns retry off even for a 503, which would otherwise get three
        // attempts.
        request.Options.Set(ResilienceKeys.DisableRetry, true);
        await client.SendAsync(request);
        Assert.Equal(1, handler.Attempts);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public async Task Interactive_takes_timeouts_from_the_request(bool attemptKey, int attempts)
    {
        var (client, handler, _) = Client(false, (_, t) => Slow(t));
        var request = new HttpRequestMessage(HttpMethod.Get, "a");
        // With the attempt key each 100 ms attempt times out and is retried up to three; with the
        // total key the whole request is cut after one attempt.
        request.Options.Set(attemptKey ? ResilienceKeys.AttemptTimeout : ResilienceKeys.TotalTimeout, TimeSpan.FromMilliseconds(100));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAsync<TimeoutRejectedException>(() => client.SendAsync(request));
        // Well under the handler's 30 seconds, so the timeouts cancelled the waits.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
        Assert.Equal(attempts, handler.Attempts);
    }

    [Fact]
    public async Task Background_ignores_request_timeouts()
    {
        var (client, _, _) = Client(true, async (_, t) => { await Task.Delay(300, t); return new HttpResponseMessage(HttpStatusCode.OK); });
        var request = new HttpRequestMessage(HttpMethod.Get, "a");
        request.Options.Set(ResilienceKeys.AttemptTimeout, TimeSpan.FromMilliseconds(50));
        // The 300 ms reply outlives the 50 ms key and still succeeds, so background requests keep
        // their pipeline timeouts.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(request)).StatusCode);
    }

    [Theory]
    [InlineData(false, 2, 2, 6)]
    [InlineData(false, 2, 3, 3)]
    public void Total_timeout_is_raised_above_attempt(bool background, int attempt, int total, int expected)
    {
        // A total of 2 s with an attempt of 2 s is raised to 6 s; a total of 3 s above the 2 s
        // attempt stays; the attempt timeout is kept as given.
        var (_, _, provider) = Client(background, Status(HttpStatusCode.OK), TimeSpan.FromSeconds(attempt), TimeSpan.FromSeconds(total));
        var options = provider.GetRequiredService<IOptionsMonitor<HttpStandardResilienceOptions>>().Get("x-standard");
        Assert.Equal(TimeSpan.FromSeconds(expected), options.TotalRequestTimeout.Timeout);
        Assert.Equal(TimeSpan.FromSeconds(attempt), options.AttemptTimeout.Timeout);
    }
}

[JsonSerializable(typeof(int))]
public partial class TestJsonContext : JsonSerializerContext;

public class ClientHelperTests
{
    [Fact]
    public void RequestTimeoutScope_nests_and_restores()
    {
        Assert.Null(RequestTimeoutScope.Current);
        using (RequestTimeoutScope.Begin(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)))
        {
            using (RequestTimeoutScope.Begin(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3), disableRetry: true))
                Assert.Equal(new RequestTimeoutScope.TimeoutOverride(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3)) { DisableRetry = true }, RequestTimeoutScope.Current);
            // Leaving the inner scope brings back the outer one's values, and leaving that one
            // clears Current.
            Assert.Equal(TimeSpan.FromSeconds(1), RequestTimeoutScope.Current!.Value.AttemptTimeout);
            Assert.False(RequestTimeoutScope.Current.Value.DisableRetry);
        }
        Assert.Null(RequestTimeoutScope.Current);
    }

    [Theory]
    [InlineData(0, 1, "attemptTimeout")]
    [InlineData(2, 1, "totalRequestTimeout")]
    public void RequestTimeoutScope_checks_arguments(int attempt, int total, string name) =>
        Assert.Equal(name, Assert.Throws<ArgumentOutOfRangeException>(() => RequestTimeoutScope.Begin(TimeSpan.FromSeconds(attempt), TimeSpan.FromSeconds(total))).ParamName);

    /// <summary>
    /// A UTC+1 zone whose daylight time adds an hour from the last Sunday of March at 02:00 to the
    /// last Sunday of October at 03:00, so mid-January is standard and mid-July is summer.
    /// </summary>
    static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("T", TimeSpan.FromHours(1), "T", "T Standard", "T Summer",
        new[] { TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday)) });

    [Theory]
    [InlineData("2024-01-15T12:00:00Z", 60, "(T Standard)")]
    [InlineData("2024-07-15T12:00:00Z", 60, "(T Summer)")]
    [InlineData("2024-01-15T12:00:00Z", 0, "(UTC)")]
    [InlineData("2024-01-15T12:00:00Z", -330, "(UTC-05:30)")]
    public void TimeZoneLabel_names_zone_or_offset(string utc, int offsetMinutes, string expected)
    {
        // The other offsets use a zone without daylight names: zero gives (UTC), and -330 minutes
        // gives (UTC-05:30).
        var zone = offsetMinutes == 60 ? Zone : TimeZoneInfo.CreateCustomTimeZone("B", TimeSpan.FromMinutes(offsetMinutes), "", "");
        Assert.Equal(expected, TimeZoneLabel.For(DateTimeOffset.Parse(utc), zone));
        Assert.Equal(expected, TimeZoneLabel.For(DateTimeOffset.Parse(utc).UtcDateTime, zone));
    }

    [Fact]
    public void SetTypeInfoResolver_picks_reflection_resolver_when_enabled()
    {
        var options = new JsonSerializerOptions();
        options.SetTypeInfoResolver<TestJsonContext>();
        // With reflection-based serialization on in this process, the options get the default
        // reflection resolver rather than the generated context, and can still serialize 5.
        Assert.IsType<DefaultJsonTypeInfoResolver>(options.TypeInfoResolver);
        Assert.Equal("5", JsonSerializer.Serialize(5, options));
        Assert.Throws<ArgumentNullException>(() => ((JsonSerializerOptions)null!).SetTypeInfoResolver<TestJsonContext>());
    }
}

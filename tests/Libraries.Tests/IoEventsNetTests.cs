/*
 * Checks the progress-reporting file stream, the event publisher and IP range filtering. The
 * stream reports bytes read both through IProgress objects and through subscriptions that return
 * disposables. The tests read a temporary file in several ways and check byte counts, throttling,
 * completion and rate figures. The publisher tests register consumers in a service collection and
 * resolve them through SubscriptionService.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix.Events;
using Mivatix.IO;
using Mivatix.Net;
using Stream = Mivatix.IO.ProgressReportingFileStream;

namespace Libraries.Tests;

public class ProgressReportingFileStreamTests
{
    /// <summary>
    /// Adds each report to the list under a lock, since reports may arrive on threads other than
    /// the test's own.
    /// </summary>
    sealed class Sync<T>(List<T> list) : IProgress<T> { public void Report(T value) { lock (list) list.Add(value); } }

    static string Data(TempDir dir, int size) => dir.File("data.bin", new string('x', size));

    [Theory]
    [InlineData("copy")]
    [InlineData("span")]
    [InlineData("array")]
    [InlineData("arrayAsync")]
    public async Task Reads_report_progress_then_completion_once(string how)
    {
        using var dir = new TempDir();
        var progress = new List<Stream.ProgressChangedEventArgs>();
        var done = new List<Stream.ReadCompletedEventArgs>();
        var order = new List<string>();
        await using (var s = new Stream(Data(dir, 100_000), bufferSize: 4096, progress: new Sync<Stream.ProgressChangedEventArgs>(progress)))
        {
            using var a = s.SubscribeProgressChanged(_ => order.Add("p"));
            using var b = s.SubscribeReadCompleted(e => { done.Add(e); order.Add("c"); });
            var buffer = new byte[16384];
            if (how == "copy") await s.CopyToAsync(System.IO.Stream.Null, 16384);
            else while ((how == "span" ? s.Read(buffer.AsSpan()) : how == "array" ? s.Read(buffer, 0, buffer.Length) : await s.ReadAsync(buffer, 0, buffer.Length)) > 0) { }
        }
        // Reads of 16384 bytes reach 6 × 16384 = 98304, and a last short read brings the total to
        // 100000. That makes seven progress reports and one completion, eight entries in all, with
        // "c" last.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => i * 16384L).Append(100_000), progress.Select(p => p.BytesRead));
        Assert.Equal(100.0, progress[^1].Percentage);
        Assert.Equal(100_000, Assert.Single(done).BytesRead);
        Assert.Equal("c", order[^1]);
        Assert.Equal(8, order.Count);
    }

    [Fact]
    public void Throttle_lets_first_and_final_progress_through()
    {
        using var dir = new TempDir();
        var progress = new List<Stream.ProgressChangedEventArgs>();
        // With a 60-second interval, ten reads of 1000 bytes report only the first count and the
        // final one.
        using var s = new Stream(Data(dir, 10_000), bufferSize: 1, useAsync: false, progress: new Sync<Stream.ProgressChangedEventArgs>(progress), progressIntervalMs: 60_000);
        var buffer = new byte[1000];
        while (s.Read(buffer, 0, buffer.Length) > 0) { }
        Assert.Equal(new long[] { 1000, 10_000 }, progress.Select(p => p.BytesRead));
    }

    [Fact]
    public void Empty_file_completes_with_zero_and_no_progress()
    {
        using var dir = new TempDir();
        var progress = 0; long? done = null;
        using var s = new Stream(dir.File("empty", ""), useAsync: false);
        using var a = s.SubscribeProgressChanged(_ => progress++);
        using var b = s.SubscribeReadCompleted(e => done = e.BytesRead);
        // An empty file completes with zero bytes and raises no progress.
        Assert.Equal(0, s.Read(new byte[8], 0, 8));
        Assert.Equal((0, 0L), (progress, done));
    }

    [Fact]
    public void Disposed_subscription_stops_deliveries()
    {
        using var dir = new TempDir();
        var count = 0;
        using var s = new Stream(Data(dir, 10), bufferSize: 1, useAsync: false);
        // The subscription is disposed at once, so the read that follows delivers nothing to it.
        s.SubscribeProgressChanged(_ => count++).Dispose();
        s.Read(new byte[4], 0, 4);
        Assert.Equal(0, count);
    }

    [Fact]
    public async Task Rate_is_reported_each_second_while_reading()
    {
        using var dir = new TempDir();
        var rates = new List<Stream.RateChangedEventArgs>();
        using var s = new Stream(Data(dir, 4096), bufferSize: 1, useAsync: false, rate: new Sync<Stream.RateChangedEventArgs>(rates));
        // 2048 bytes within the first second give 2 KB/s both overall and for that second, so the
        // remaining 2048 bytes take one second. The loop waits up to 100 × 50 ms = 5 s for the
        // timer's report.
        Assert.Equal(2048, s.Read(new byte[2048], 0, 2048));
        for (var i = 0; i < 100 && rates.Count == 0; i++) await Task.Delay(50);
        var r = Assert.Single(rates);
        Assert.Equal(1, r.SecondsElapsed);
        Assert.Equal(2f, r.CumulativeKilobytesPerSecond);
        Assert.Equal(2f, r.CurrentKilobytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(1), r.Remaining);
    }
}

public class EventPublisherTests
{
    /// <summary>
    /// Yields first, then either throws or records its name with the event under a lock.
    /// </summary>
    public sealed class Log(List<string> seen, string name, bool fail = false) : IConsumer<string>
    {
        public async Task HandleEvent(string e)
        {
            await Task.Yield();
            if (fail) throw new InvalidOperationException(name);
            lock (seen) seen.Add(name + ":" + e);
        }
    }

    [Fact]
    public async Task Publish_runs_registered_consumers_in_order_past_failures()
    {
        var seen = new List<string>();
        var services = new ServiceCollection()
            .AddSingleton<IConsumer<string>>(new Log(seen, "a"))
            .AddSingleton<IConsumer<string>>(new Log(seen, "bad", fail: true))
            .AddSingleton<IConsumer<string>>(new Log(seen, "c"))
            .BuildServiceProvider();
        var publisher = new EventPublisher(NullLoggerFactory.Instance, new SubscriptionService(services));

        await publisher.Publish("hi");
        await publisher.Publish(3.5); // nothing registered

        // Consumers run in registration order, and the throwing one does not stop the one after
        // it. Publishing a type that has no consumers does nothing.
        Assert.Equal(new[] { "a:hi", "c:hi" }, seen);
    }

}

public class IPFilterItemTests
{
    static readonly IPFilterItem Filter = new(new List<IPRange>
    {
        new(IPAddress.Parse("10.0.0.10"), IPAddress.Parse("10.0.1.5")),
        new(IPAddress.Parse("2001:db8::1"), IPAddress.Parse("2001:db8::ff")),
    }, IPFilterType.Deny);

    [Theory]
    [InlineData("2001:db8::80", IPFilterType.Deny)]
    [InlineData("10.0.1.6", IPFilterType.NoMatch)]
    public void CheckAddress_answers_for_addresses_in_a_range(string address, IPFilterType expected) =>
        Assert.Equal(expected, Filter.CheckAddress(IPAddress.Parse(address)));
}

/*
 * Checks the rules under fileset changes by calling TransferQueue, ChangeBatch and
 * FilesetContentClient directly against the server fixture, without the app's pages. Each test
 * builds TransferItems for files in a temporary local folder and a random remote folder, runs them
 * through a queue with a batch and a conflict callback, then reads the server's files and log.
 * Conflict answers and acknowledgement callbacks are counted to prove how often the code asks. A
 * DelegatingHandler in the client's handler chain drops chunk uploads to test retries and aborts.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Proxies.Tests;

namespace App.Tests;

/// <summary>
/// The rules under the fileset page's changes, run on the classes themselves against the DESC server
/// stand-in: answers for all, one acknowledgement per batch, part retries.
/// </summary>
[Collection("app")]
public sealed class FilesetRulesTests(DescServerFixture server) : IDisposable
{
    /// <summary>
    /// Fileset ids as the client sees them; the assertions read their files under the ABC12 and
    /// DEF34 folders.
    /// </summary>
    internal static readonly Guid Abc12 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000001");
    internal static readonly Guid Def34 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000002");

    private readonly DirectoryInfo _local = Directory.CreateTempSubdirectory("desc-fileset-");
    /// <summary>
    /// Remote folder unique to this test instance.
    /// </summary>
    private readonly string _folder = "rules-" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => _local.Delete(recursive: true);

    [Fact]
    public async Task An_answer_for_all_settles_the_following_conflicts_of_its_run_without_asking()
    {
        // Each of the three names exists remotely with "old" and locally with "new!", so each one
        // conflicts.
        string remote = Directory.CreateDirectory(Path.Combine(server.DataDir, "filesets", "ABC12", _folder)).FullName;
        string[] names = ["a.txt", "b.txt", "c.txt"];
        foreach (string name in names)
        {
            File.WriteAllText(Path.Combine(remote, name), "old");
            File.WriteAllText(Path.Combine(_local.FullName, name), "new!");
        }
        // One client and one queue serve both runs, to show an answer for all does not carry into
        // the next run.
        var client = Client();
        var queue = new TransferQueue(client, NullLoggerFactory.Instance);

        // Each run builds fresh items and counts how often the conflict callback is called.
        async Task<(int Asked, TransferItem[] Items)> RunAsync(ConflictDecision answer)
        {
            int asked = 0;
            TransferItem[] items = [.. names.Select(Item)];
            // The acknowledgement callback returns null, for the editable fileset ABC12.
            await queue.RunAsync(Abc12, items, new ChangeBatch(client, Abc12, _ => Task.FromResult<ChangeAcknowledgement?>(null), NullLogger.Instance),
                _ => { Interlocked.Increment(ref asked); return Task.FromResult(answer); }, () => { }, CancellationToken.None);
            return (asked, items);
        }

        var skipped = await RunAsync(ConflictDecision.SkipAll);
        // SkipAll given at the first conflict settles the other two without asking.
        Assert.Equal(1, skipped.Asked);
        Assert.All(skipped.Items, i => Assert.Equal(TransferItemState.Skipped, i.State));
        // Skipping left every remote file untouched.
        Assert.All(names, n => Assert.Equal("old", File.ReadAllText(Path.Combine(remote, n))));

        // The same queue asks again in its next run, once.
        var replaced = await RunAsync(ConflictDecision.ReplaceAll);
        // The new run asks once again, so SkipAll from the first run is not remembered.
        Assert.Equal(1, replaced.Asked);
        Assert.All(replaced.Items, i => Assert.Equal(TransferItemState.Done, i.State));
        // ReplaceAll wrote the new content to all three.
        Assert.All(names, n => Assert.Equal("new!", File.ReadAllText(Path.Combine(remote, n))));
    }

    [Fact]
    public async Task Approved_data_is_acknowledged_once_per_batch_and_a_refusal_holds_for_the_whole_batch()
    {
        var client = Client();
        var queue = new TransferQueue(client, NullLoggerFactory.Instance);
        int asked = 0;
        // Counts calls, fetches DEF34's current impact hash and posts an acknowledgement, which
        // the server must accept.
        var batch = new ChangeBatch(client, Def34, async id =>
        {
            Interlocked.Increment(ref asked);
            var state = await client.GetStateAsync(Def34, CancellationToken.None);
            var acknowledgement = new ChangeAcknowledgement { Reason = "rules of the acknowledgement", ImpactHash = state.ImpactHash };
            Assert.Equal(FilesetOperationStatus.Ok, (await client.AcknowledgeImpactAsync(Def34, id, acknowledgement, CancellationToken.None)).Status);
            return acknowledgement;
        }, NullLogger.Instance);
        TransferItem[] items = [.. new[] { "a.txt", "b.txt", "c.txt" }.Select(Item)];

        await queue.RunAsync(Def34, items, batch, _ => Task.FromResult(ConflictDecision.Skip), () => { }, CancellationToken.None);
        // Completing the batch logs its summary line.
        await batch.CompleteAsync();

        // Three files in one batch caused one acknowledgement.
        Assert.Equal(1, asked);
        Assert.All(items, i => Assert.Equal(TransferItemState.Done, i.State));
        Assert.Contains($"Batch {batch.Id} on DEF34: 3 added, 0 replaced, 0 folders created, 0 deleted, 0 failed", server.ReadLog());

        int declinedAsked = 0;
        // This batch declines by returning null.
        var declined = new ChangeBatch(client, Def34, _ => { declinedAsked++; return Task.FromResult<ChangeAcknowledgement?>(null); }, NullLogger.Instance);
        TransferItem[] refused = [.. new[] { "d.txt", "e.txt", "f.txt" }.Select(Item)];

        await queue.RunAsync(Def34, refused, declined, _ => Task.FromResult(ConflictDecision.Skip), () => { }, CancellationToken.None);

        // Every item of the declined batch is skipped with the same message.
        Assert.All(refused, i => Assert.Equal((TransferItemState.Skipped, "Not confirmed."), (i.State, i.Message)));
        // The refusal is remembered: asking again returns false without calling the callback a
        // second time.
        Assert.False(await declined.AcknowledgeAsync(null, CancellationToken.None));
        Assert.Equal(1, declinedAsked);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "filesets", "DEF34", _folder, "d.txt")));
    }

    [Fact]
    public async Task A_part_that_fails_once_is_sent_again_and_a_third_failure_fails_the_transfer()
    {
        // 5000 bytes cycling through 0-255, so a wrong byte order would show in the comparison.
        byte[] content = [.. Enumerable.Range(0, 5000).Select(i => (byte)i)];
        File.WriteAllBytes(Path.Combine(_local.FullName, "once.bin"), content);
        File.WriteAllBytes(Path.Combine(_local.FullName, "never.bin"), content);

        // Drops the first chunk upload only.
        var once = new FailingParts(1);
        TransferItem sent = Item("once.bin");
        await new TransferQueue(Client(once), NullLoggerFactory.Instance).RunAsync(Abc12, [sent], Batch(), _ => Task.FromResult(ConflictDecision.Skip), () => { }, CancellationToken.None);

        // The dropped part was sent again, so two chunk attempts and a complete file.
        Assert.Equal((TransferItemState.Done, 2), (sent.State, once.Attempts));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.DataDir, "filesets", "ABC12", _folder, "once.bin")));

        // Every chunk upload fails.
        var never = new FailingParts(int.MaxValue);
        TransferItem failed = Item("never.bin");
        // After the attempts run out, the HttpRequestException leaves RunAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => new TransferQueue(Client(never), NullLoggerFactory.Instance)
            .RunAsync(Abc12, [failed], Batch(), _ => Task.FromResult(ConflictDecision.Skip), () => { }, CancellationToken.None));

        // The failed file says why, and its transfer is aborted at the server.
        Assert.Equal((3, TransferItemState.Failed, "The connection was dropped.", true), (never.Attempts, failed.State, failed.Message, never.Aborted));
        // The aborted transfer left no file on the server.
        Assert.False(File.Exists(Path.Combine(server.DataDir, "filesets", "ABC12", _folder, "never.bin")));
    }

    private TransferItem Item(string name)
    {
        string path = Path.Combine(_local.FullName, name);
        // A missing file is created with its own name as content, e.g. "a.txt" holds "a.txt".
        if (!File.Exists(path))
            File.WriteAllText(path, name);
        // Size is read from disk after the file exists.
        return new TransferItem { LocalPath = path, RemotePath = _folder + "/" + name, Size = new FileInfo(path).Length };
    }

    /// <summary>
    /// A batch for ABC12 whose acknowledgement callback returns null.
    /// </summary>
    private ChangeBatch Batch() => new(Client(), Abc12, _ => Task.FromResult<ChangeAcknowledgement?>(null), NullLogger.Instance);

    private FilesetContentClient Client(HttpMessageHandler? inner = null)
        => new(new HttpClient(new BearerHandler(server.Token) { InnerHandler = inner ?? new HttpClientHandler() })) { BaseUrl = server.BaseUrl };

    /// <summary>Drops the first <c>failures</c> parts sent, as a broken connection would.</summary>
    private sealed class FailingParts(int failures) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Chunk uploads seen, counted across threads.
        /// </summary>
        public int Attempts;
        /// <summary>
        /// Set once any DELETE passes through.
        /// </summary>
        public bool Aborted;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Aborted |= request.Method == HttpMethod.Delete;
            // Only chunk PUTs are counted; with failures = 1, attempt 1 throws and attempt 2 is
            // sent.
            if (request.Method == HttpMethod.Put && request.RequestUri!.AbsolutePath.Contains("/chunks/")
                && Interlocked.Increment(ref Attempts) <= failures)
                throw new HttpRequestException("The connection was dropped.");
            return base.SendAsync(request, cancellationToken);
        }
    }
}

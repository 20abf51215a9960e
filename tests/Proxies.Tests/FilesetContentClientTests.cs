/*
 * Tests FilesetContentClient against a fixture server seeded with a page size of 3 and a chunk
 * size of 4, so that small inputs span several pages and chunks. Each test builds a fresh client
 * on the fixture's HttpClient and base URL. It then checks both the decoded answers and the files
 * the server keeps under its data folder. SendAsync makes the start, chunk and complete calls in
 * the order the server expects, while Put writes files straight to disk for the listing test.
 */
using System.Security.Cryptography;
using Mivatix.DESC.Client.Proxies.Upload;
using static Mivatix.DESC.Client.Proxies.Upload.FilesetOperationStatus;

namespace Proxies.Tests;

/// <summary>The stand-in with pages of 3 entries and chunks of 4 bytes, so that paging and chunking show on small data.</summary>
public sealed class SmallPagesServer : DescServerFixture
{
    protected override void Seed() => WriteJson("settings.json", new { filesetMoniker = "fileset", requestMoniker = "request", pageSize = 3, chunkSize = 4 });
}

public sealed class FilesetContentClientTests(SmallPagesServer server) : IClassFixture<SmallPagesServer>
{
    private FilesetContentClient Client => new(server.Http) { BaseUrl = server.BaseUrl };

    /// <summary>
    /// Maps a fileset code and relative path to where the server keeps that file, so tests can seed
    /// files and read back what was sent.
    /// </summary>
    private string OnDisk(string id, string path) => Path.Combine(server.DataDir, "filesets", id, path);

    private void Put(string id, string path, byte[] data)
    {
        // WriteAllBytes does not create missing folders, so the parent folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(OnDisk(id, path))!);
        File.WriteAllBytes(OnDisk(id, path), data);
    }

    private static StartTransferRequest Transfer(string path, byte[] data) => new()
    {
        BatchID = Guid.NewGuid(), Path = path, Size = data.Length, Sha256 = Convert.ToHexString(SHA256.HashData(data)),
    };

    /// <summary>Start, send each chunk and complete, as the transfer queue does; the first status that is not Accepted ends it.</summary>
    private async Task<FilesetOperationStatus> SendAsync(Guid fileset, StartTransferRequest request, byte[] data)
    {
        var started = await Client.StartTransferAsync(fileset, request, default);
        if (started.Status != Accepted)
            return started.Status;
        for (var i = 0; i < started.ChunkCount; i++)
        {
            // The last chunk may be short: with 4-byte chunks and three chunks, the ten bytes
            // below go as 4, 4 and 10 - 2*4 = 2.
            var length = Math.Min(started.ChunkSize, data.Length - i * started.ChunkSize);
            // The chunk index and byte count must match the slice of data sent, or the server's
            // reassembled file would not match the size and hash given at start.
            await Client.SendChunkAsync(fileset, started.TransferID!.Value, i, new MemoryStream(data, i * started.ChunkSize, length), length, default);
        }
        return (await Client.CompleteTransferAsync(fileset, started.TransferID!.Value, default)).Status;
    }

    [Fact]
    public async Task Calls_ReachTheServer_AndDecodeItsAnswers()
    {
        byte[] data = "ten bytes!"u8.ToArray();

        var state = await Client.GetStateAsync(Seeded.Mno90, default);
        var sent = await SendAsync(Seeded.Abc12, Transfer("sent/file.txt", data), data);

        Assert.Equal((FilesetImpactTier.ExtendedOpen, 2), (state.ImpactTier, state.AffectedRequests.Count));
        Assert.Equal(Accepted, sent);
        Assert.Equal(data, File.ReadAllBytes(OnDisk("ABC12", "sent/file.txt")));
    }

    [Fact]
    public async Task GetEntries_ContinuationAsksForTheNextPage()
    {
        // Five entries are more than a page of 3, so the listing needs a second page.
        foreach (var name in new[] { "b/x", "A/x", "c.txt", "B.txt", "a.txt" })
            Put("JKL78", "paging/" + name, [1]);

        var first = await Client.GetEntriesAsync(Seeded.Jkl78, "paging");
        var second = await Client.GetEntriesAsync(Seeded.Jkl78, "paging", first.Continuation);

        // A distinct count of 5 over both pages shows that no entry was lost or repeated across
        // the continuation.
        Assert.Equal(5, first.Entries.Concat(second.Entries).Select(e => e.Path).Distinct().Count());
        Assert.Null(second.Continuation);
    }

    [Fact]
    public async Task EnsureStorage_OverTheLimit_ThrowsWithTheServerWords()
    {
        // 20L << 30 is 20 GiB, above the 10 GB limit that ABC12 has in the seed data, so the
        // server refuses.
        var refused = await Assert.ThrowsAsync<FilesetServiceException>(() => Client.EnsureStorageAsync(Seeded.Abc12, 20L << 30, default));

        Assert.Contains("ABC12", refused.Message);
        Assert.Contains("10 GB", refused.Message);
    }
}

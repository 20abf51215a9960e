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

    private string OnDisk(string id, string path) => Path.Combine(server.DataDir, "filesets", id, path);

    private void Put(string id, string path, byte[] data)
    {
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
            var length = Math.Min(started.ChunkSize, data.Length - i * started.ChunkSize);
            await Client.SendChunkAsync(fileset, started.TransferID!.Value, i, new MemoryStream(data, i * started.ChunkSize, length), length, default);
        }
        return (await Client.CompleteTransferAsync(fileset, started.TransferID!.Value, default)).Status;
    }

    [Fact]
    public async Task GetState_ReadsTierRequestsAndSize()
    {
        Put("MNO90", "data/a.bin", new byte[1234]);

        var state = await Client.GetStateAsync(Seeded.Mno90, default);

        Assert.Equal(FilesetImpactTier.ExtendedOpen, state.ImpactTier);
        Assert.Equal(["REQ-0987", "REQ-1150"], state.AffectedRequests.Select(r => r.Name));
        Assert.Equal(1234, state.DirectorySize);
        Assert.Equal(64, state.ImpactHash.Length);
    }

    [Fact]
    public async Task GetEntries_ContinuationAsksForTheNextPage()
    {
        foreach (var name in new[] { "b/x", "A/x", "c.txt", "B.txt", "a.txt" })
            Put("JKL78", "paging/" + name, [1]);

        var first = await Client.GetEntriesAsync(Seeded.Jkl78, "paging");
        var second = await Client.GetEntriesAsync(Seeded.Jkl78, "paging", first.Continuation);

        Assert.Equal(["paging/A", "paging/b", "paging/a.txt", "paging/B.txt", "paging/c.txt"], first.Entries.Concat(second.Entries).Select(e => e.Path));
        Assert.Null(second.Continuation);
    }

    [Fact]
    public async Task EnsureStorage_OverTheLimit_ThrowsWithTheServerWords()
    {
        var refused = await Assert.ThrowsAsync<FilesetServiceException>(() => Client.EnsureStorageAsync(Seeded.Abc12, 20L << 30, default));

        Assert.Contains("ABC12", refused.Message);
        Assert.Contains("10 GB", refused.Message);
    }

    [Theory]
    [InlineData("made/deep", Ok)]
    [InlineData("../outside", Refused)]
    public async Task CreateFolder_AnswersWithItsStatus(string path, FilesetOperationStatus expected)
    {
        var result = await Client.CreateFolderAsync(Seeded.Abc12, path, default);

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == Ok, Directory.Exists(OnDisk("ABC12", path)));
    }

    [Fact]
    public async Task Transfer_ToAnExistingPath_ConflictsUntilItsListedTimeIsNamed()
    {
        byte[] data = "ten bytes!"u8.ToArray();
        var request = Transfer("sent/file.txt", data);
        Assert.Equal(Accepted, await SendAsync(Seeded.Abc12, request, data));
        Assert.Equal(data, File.ReadAllBytes(OnDisk("ABC12", "sent/file.txt")));

        var conflict = await Client.StartTransferAsync(Seeded.Abc12, request, default);
        var listed = (await Client.GetEntriesAsync(Seeded.Abc12, "sent")).Entries.Single();
        request.ExpectedModifiedUtc = listed.ModifiedUtc;

        Assert.Equal((Conflict, listed.ModifiedUtc), (conflict.Status, conflict.ExistingModifiedUtc));
        Assert.Equal(Accepted, await SendAsync(Seeded.Abc12, request, data));
    }

    [Fact]
    public async Task Transfer_IntoDataInUse_IsAcceptedOnceTheBatchIsAcknowledged()
    {
        byte[] data = [1, 2, 3];
        var request = Transfer("in-use.bin", data);
        Assert.Equal(AcknowledgementRequired, await SendAsync(Seeded.Ghi56, request, data));

        var state = await Client.GetStateAsync(Seeded.Ghi56, default);
        request.Acknowledgement = new ChangeAcknowledgement { Reason = "Monthly refresh of the data", ImpactHash = state.ImpactHash, ConfirmationText = "GHI56" };
        var acknowledged = await Client.AcknowledgeImpactAsync(Seeded.Ghi56, request.BatchID, request.Acknowledgement, default);

        Assert.Equal(Ok, acknowledged.Status);
        Assert.Equal(Accepted, await SendAsync(Seeded.Ghi56, request, data));
    }

    [Theory]
    [InlineData(0, Ok)]
    [InlineData(1, Conflict)] // changed since it was listed
    public async Task Delete_FileAsListed_ElseConflict(int ticksLater, FilesetOperationStatus expected)
    {
        var path = $"delete/{ticksLater}.txt";
        Put("JKL78", path, [1]);
        var listed = (await Client.GetEntriesAsync(Seeded.Jkl78, "delete")).Entries.Single(e => e.Path == path);

        var results = await Client.DeleteEntriesAsync(Seeded.Jkl78, Guid.NewGuid(), null,
            [new DeleteEntryItem { Path = path, ExpectedModifiedUtc = listed.ModifiedUtc.AddTicks(ticksLater) }], default);

        Assert.Equal(expected, results.Single().Status);
        Assert.Equal(expected != Ok, File.Exists(OnDisk("JKL78", path)));
    }

    [Fact]
    public async Task UnknownFileset_IsAnErrorStatus_NotARefusal()
    {
        var error = await Assert.ThrowsAnyAsync<ApiException>(() => Client.GetStateAsync(Guid.NewGuid(), default));

        Assert.Equal(404, error.StatusCode);
    }
}

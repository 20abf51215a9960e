using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix.DESC.Client;
using Mivatix.DESC.Client.Proxies.Upload;

namespace Proxies.Tests;

/// <summary>Filesets of the stand-in's seed data, copied into every fresh data folder.</summary>
internal static class Seeded
{
    public static readonly Guid Abc12 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000001"); // Open, 10 GB
    public static readonly Guid Ghi56 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000003"); // ActiveOpen
    public static readonly Guid Jkl78 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000004"); // Open
    public static readonly Guid Mno90 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000005"); // ExtendedOpen
}

public sealed class UploadClientTests(DescServerFixture server) : IClassFixture<DescServerFixture>
{
    private Client Client(HttpClient? http = null, string? baseUrl = null) => new(http ?? server.Http) { BaseUrl = baseUrl ?? server.BaseUrl };

    private static FileParameter Part(byte[] data, string name) => new(new MemoryStream(data), name, "application/octet-stream");

    [Fact]
    public async Task InvokeAsync_AnsweredCall_IsOkWithTheAnswer()
    {
        var result = await Client().InvokeAsync((c, ct) => c.ApiUploadWhoamiAsync(ct), NullLogger.Instance);

        Assert.True(result.TryOk(out var answer));
        Assert.Equal("Alice Andersen", answer.Data);
    }

    [Fact]
    public async Task InvokeAsync_ErrorStatusWithProblem_IsProblem()
    {
        var result = await Client().InvokeAsync((c, ct) => c.ApiUploadInitializeAsync(Guid.NewGuid(), 1, ct), NullLogger.Instance);

        Assert.True(result.TryProblem(out var problem));
        Assert.Equal(404, problem.Status);
    }

    [Theory]
    [InlineData(false)] // no token: 401 without a problem body
    [InlineData(true)]  // nothing listening: the connection is refused
    public async Task InvokeAsync_FailureWithoutProblem_IsFailure(bool closedPort)
    {
        using var http = new HttpClient();
        var client = Client(http, closedPort ? "http://127.0.0.1:1/" : null);

        var result = await client.InvokeAsync((c, ct) => c.ApiUploadWhoamiAsync(ct), NullLogger.Instance);

        Assert.True(result.TryFailure(out _));
    }

    [Fact]
    public async Task InvokeAsync_CancelledByTheCaller_IsCancelled()
    {
        var result = await Client().InvokeAsync((c, ct) => c.ApiUploadWhoamiAsync(ct), NullLogger.Instance, new CancellationToken(true));

        Assert.True(result.IsCancelled);
    }

    [Fact]
    public async Task AliasSettings_AreTheServerMonikers()
    {
        var answer = await Client().ApiUploadAliasSettingsAsync();

        Assert.Equal(("fileset", "request"), (answer.Data!.FilesetMoniker, answer.Data.RequestMoniker));
    }

    [Theory]
    [InlineData("abc12", 25, "ABC12")]       // by id, in any case
    [InlineData("prescribing", 25, "GHI56")] // by title
    [InlineData("", 2, "ABC12,DEF34")]       // no more than take
    public async Task Search_FindsByIdOrTitle_UpToTake(string query, int take, string ids)
    {
        var answer = await Client().ApiUploadSearchAsync(query, take);

        Assert.Equal(ids, string.Join(",", answer.Data!.Select(f => f.Id)));
        Assert.All(answer.Data!, f => Assert.NotEqual(Guid.Empty, f.FilesetID));
    }

    [Theory]
    [InlineData(1_000_000L, true, null)]
    [InlineData(3_000_000_000L, false, "An upload of 2.8 GB is larger than the 2 GB that DESC accepts.")]
    public async Task Initialize_AcceptsUpToTheLimit_ElseSaysWhy(long bytes, bool accepted, string? message)
    {
        var answer = await Client().ApiUploadInitializeAsync(Seeded.Abc12, bytes);

        Assert.Equal((accepted, accepted, message), (answer.Success, answer.Data, answer.Error?.Message));
    }

    [Fact]
    public async Task PartialUpload_JoinsThePartsInOrder_AndLogsTheMd5()
    {
        byte[] first = "first part|"u8.ToArray(), second = "second part"u8.ToArray();
        var client = Client();

        var opened = await client.ApiUploadPartialAsync(Seeded.Abc12, Part(first, "package.z01"), null!);
        var next = await client.ApiUploadPartialAsync(Seeded.Abc12, Part(second, "package.zip"), opened.Data!);
        var completed = await client.ApiUploadPartialCompleteAsync(Seeded.Abc12, opened.Data!);

        byte[] whole = [.. first, .. second];
        Assert.Equal(opened.Data, next.Data);
        Assert.True(completed.Data);
        Assert.Equal(whole, File.ReadAllBytes(Path.Combine(server.DataDir, "received", "ABC12", opened.Data + ".zip")));
        Assert.Contains("MD5 " + Convert.ToHexString(MD5.HashData(whole)), server.ReadLog());
    }

    [Fact]
    public async Task Maintenance_ListsTheEventsNotYetEnded()
    {
        var now = DateTimeOffset.UtcNow;
        server.WriteJson("maintenance.json", new[]
        {
            new MaintenanceEvent { Title = "Past", StartUtc = now.AddHours(-3), EndUtc = now.AddHours(-1) },
            new MaintenanceEvent { Title = "Now", StartUtc = now.AddHours(-1), EndUtc = now.AddHours(1) },
            new MaintenanceEvent { Title = "Next", StartUtc = now.AddDays(1), EndUtc = now.AddDays(1).AddHours(2) },
        });

        var answer = await Client().ApiUploadMaintenanceAsync();

        Assert.Equal(["Now", "Next"], answer.Data!.Select(e => e.Title));
        Assert.Equal(now.AddDays(1), answer.Data!.Last().StartUtc);
    }
}

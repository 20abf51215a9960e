/*
 * Holds the seeded fileset GUIDs and tests the upload Client against the default fixture server.
 * The tests cover a whoami call, a partial upload followed by its completion, and InvokeAsync
 * turning an error status into a problem result.
 */
using Mivatix.DESC.Client;
using Mivatix.DESC.Client.Proxies.Upload;

namespace Proxies.Tests;

/// <summary>Filesets of the stand-in's seed data, copied into every fresh data folder.</summary>
internal static class Seeded
{
    public static readonly Guid Abc12 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000001"); // Open, 10 GB
    public static readonly Guid Jkl78 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000004"); // Open
    public static readonly Guid Mno90 = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000005"); // ExtendedOpen
}

public sealed class UploadClientTests(DescServerFixture server) : IClassFixture<DescServerFixture>
{
    /// <summary>
    /// Each access builds a new client, so no state carries over between calls or tests.
    /// </summary>
    private Client Client => new(server.Http) { BaseUrl = server.BaseUrl };

    [Fact]
    public async Task Calls_ReachTheServer_AndDecodeItsAnswers()
    {
        byte[] data = "one part"u8.ToArray();

        var whoami = await Client.ApiUploadWhoamiAsync();
        // The session value returned here names the .zip the server saves under received/ABC12,
        // which the last assert reads back.
        var session = await Client.ApiUploadPartialAsync(Seeded.Abc12, new FileParameter(new MemoryStream(data), "package.zip", "application/octet-stream"), null!);
        var completed = await Client.ApiUploadPartialCompleteAsync(Seeded.Abc12, session.Data!);

        Assert.Equal("Alice Andersen", whoami.Data);
        Assert.True(completed.Data);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.DataDir, "received", "ABC12", session.Data + ".zip")));
    }

    [Fact]
    public async Task InvokeAsync_ErrorStatusWithProblem_IsProblem_WithoutALogger()
    {
        // A random fileset GUID is unknown to the server, which answers 404 with a problem body,
        // and no logger is given.
        var result = await Client.InvokeAsync((c, ct) => c.ApiUploadInitializeAsync(Guid.NewGuid(), 1, ct));

        Assert.True(result.TryProblem(out var problem));
        Assert.Equal(404, problem.Status);
    }
}

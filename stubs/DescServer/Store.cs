// Stands in for the DESC server's storage (not rebuilt): a small working stand-in that keeps its
// users, settings, filesets and maintenance events in plain JSON files of one data folder, read
// again on each request so that hand edits take effect while it runs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Mivatix.DESC.Client.Proxies.Upload;

namespace DescServer;

public sealed record UserRecord(string Name, Guid UniqueId, string DisplayName);

public sealed record TokenRecord(string Name, DateTimeOffset ExpiresOn);

public sealed class Settings
{
    public string FilesetMoniker { get; set; } = "fileset";
    public string RequestMoniker { get; set; } = "request";
    public long MaxUploadBytes { get; set; } = 2137435072;
    public long MaxPartBytes { get; set; } = 2137435072;
    public int PageSize { get; set; } = 50;
    public int ChunkSize { get; set; } = 1048576;
}

public sealed class FilesetRecord
{
    public string Id { get; set; } = string.Empty;
    public Guid FilesetID { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Owner { get; set; }
    public FilesetImpactTier ImpactTier { get; set; }
    public long StorageLimit { get; set; }
    public List<FilesetAffectedRequest> AffectedRequests { get; set; } = [];
}

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();

    public Store(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        foreach (var seed in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "seed")))
        {
            var target = Path.Combine(Root, Path.GetFileName(seed));
            if (!File.Exists(target))
                File.Copy(seed, target);
        }
        foreach (var fileset in Filesets)
            FolderOf(fileset);
    }

    public string Root { get; }
    public ConcurrentDictionary<string, TokenRecord> Tokens { get; } = new();
    public Settings Settings => Read<Settings>("settings.json");
    public List<UserRecord> Users => Read<List<UserRecord>>("users.json");
    public List<FilesetRecord> Filesets => Read<List<FilesetRecord>>("filesets.json");

    public T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Root, name)), Json)!;

    public FilesetRecord? Find(Guid filesetId) => Filesets.FirstOrDefault(f => f.FilesetID == filesetId);

    /// <summary>The folder that holds the fileset's contents, created when missing.</summary>
    public string FolderOf(FilesetRecord fileset) => Directory.CreateDirectory(Path.Combine(Root, "filesets", fileset.Id)).FullName.TrimEnd('/');

    public void Log(string message)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}";
        lock (_gate)
        {
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Root, "server.log"), line + Environment.NewLine);
        }
    }

    /// <summary>A size in words, e.g. "2 GB" or "3.1 GB".</summary>
    public static string Size(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++)
            value /= 1024;
        return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}

using Mivatix.DESC.Client.Proxies.Upload;
using System.IO;

namespace Mivatix.DESC.Client;

internal static class ExtensionMethods
{
    /// <summary>
    /// Enumerates the related ZipFile chunks (.Z01, .Z02 ...) that exist on disk,
    /// excluding the .ZIP itself.
    /// ZipFile instances are not cached because the chunk list is volatile.
    /// </summary>
    public static List<FileInfo> ZipFileChunks(
        this FileInfo zipFile)
    {
        ArgumentNullException.ThrowIfNull(zipFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(zipFile.DirectoryName);

        // "name.z*" also matches "name.zip", which is removed next. The ordinal sort keeps .z09
        // before .z10, but .z100 would sort before .z11.
        var parts = Directory
            .GetFiles(zipFile.DirectoryName,
                      Path.GetFileNameWithoutExtension(zipFile.Name) + ".z*",
                      SearchOption.TopDirectoryOnly)
            .ToList();

        // Remove the .ZIP itself from consideration
        parts.RemoveAll(p => string.Equals(p, zipFile.FullName, StringComparison.OrdinalIgnoreCase));

        return parts
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(z => new FileInfo(z))
            .ToList();
    }
}

public sealed class FilesetGroup(
    string                    name,
    IEnumerable<Fileset>      items) : List<Fileset>(items)
{
    public string Name { get; } = name;
}

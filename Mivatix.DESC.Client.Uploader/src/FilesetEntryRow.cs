using System.Windows.Input;
using Mivatix.DESC.Client.Proxies.Upload;
using Humanizer;

namespace Mivatix.DESC.Client;

/// <summary>
/// A row in the fileset browser.
/// Presentational representation of a <see cref="FilesetEntry"/> with a context menu command.
/// </summary>
public sealed class FilesetEntryRow
{
    /// <summary>
    /// The underlying fileset entry.
    /// </summary>
    public required FilesetEntry Entry { get; init; }

    /// <summary>
    /// Command to show the context menu for this row.
    /// </summary>
    public required ICommand MenuCommand { get; init; }

    /// <summary>
    /// The name of the file or folder.
    /// </summary>
    public string Name => Entry.Name;

    /// <summary>
    /// An icon to show for the entry.
    /// </summary>
    public string Icon => Entry.IsDirectory ? "📁" : "📄";

    /// <summary>
    /// The size of the file, or a dash for folders.
    /// </summary>
    public string SizeText => Entry.IsDirectory ? "—" : Entry.Size.Bytes().Humanize();

    /// <summary>
    /// The last changed date of the entry.
    /// </summary>
    public string ModifiedText => Entry.ModifiedUtc.ToLocalTime().ToString("g");
}

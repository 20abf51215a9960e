/*
 * Serves as the base for exporters that write a DataTable to a file inside a folder, which must
 * exist when the exporter is constructed. Subclasses supply the default extension and the Export
 * logic, and they call GenerateValidFileFullName to get a target path; that call also deletes any
 * file already at the path. The static helpers strip characters that are invalid in file or path
 * names, and Archive packs files that already exist into a new zip archive in a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Mivatix.Exporting.Data;

public abstract class FileExport : ExportBase
{
    private readonly string _SaveLocation;

    public string SaveLocation => _SaveLocation;

    public abstract string DefaultFileExtension { get; }
    public abstract FileInfo Export(DataTable table, String fileName = null);

    protected FileExport(String saveLocation)
    {
        if (String.IsNullOrWhiteSpace(saveLocation)) { throw new ArgumentNullException("saveLocation"); }
        // The folder is checked only here, so a folder removed later makes Export fail when it
        // creates the file.
        if (Directory.Exists(saveLocation) == false) { throw new DirectoryNotFoundException(String.Format("The path \"{0}\" is invalid.", saveLocation)); }
        _SaveLocation = saveLocation;
    }

    protected String GenerateValidFileFullName(DataTable table, String fileName = null)
    {
        if (table == null) { throw new ArgumentNullException("table"); }

        // Path
        String path = fileName;
        // With no name given, the name is built from the table name, an underscore, eight random
        // characters and the default extension, for example "Orders_" plus the random part plus
        // ".txt".
        if (String.IsNullOrWhiteSpace(fileName)) { path = SafeFileName(String.Format("{0}_{1}.{2}", table.TableName, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()), DefaultFileExtension)); }
        // This only affects a supplied name, since a generated one already has an extension:
        // "report" becomes "report.txt".
        if (Path.HasExtension(path) == false) { path = String.Format("{0}.{1}", fileName, DefaultFileExtension); }
        // Directory separators are stripped from the name, so it is not read as a subfolder of
        // SaveLocation.
        path = Path.Combine(SafePathName(SaveLocation), SafeFileName(path));
        if (File.Exists(path)) { File.Delete(path); }
        return path;
    }

    #region Statics
    /// <summary>
    /// Archives the specified <paramref name="files"/>.
    /// </summary>
    /// <param name="files">The files.</param>
    /// <param name="tempPath">The temporary path to use for the archive.</param>
    /// <param name="level">The compression level.</param>
    /// <returns>Returns the archive file info.</returns>
    public static FileInfo Archive(IEnumerable<FileInfo> files, string tempPath = null, CompressionLevel level = CompressionLevel.Fastest)
    {
        // Validate
        if (files == null) { throw new ArgumentNullException("files"); }
        if (files.Any() == false) { throw new ArgumentException("Files must have at least one entry.", "files"); }
        foreach (FileInfo file in files) { if (file.Exists == false) { throw new FileNotFoundException("The file does not exist.", file.Name); } }

        // Create the Directory
        string path = String.IsNullOrWhiteSpace(tempPath) ? Path.GetTempPath() : SafePathName(tempPath);
        // An empty folder is zipped first, which yields an archive with no entries that is then
        // reopened in Update mode so each file can be added. The archive is written beside that
        // folder, so deleting the folder afterwards leaves it in place.
        DirectoryInfo directory = Directory.CreateDirectory(Path.Combine(path, Path.GetRandomFileName()));

        // Build the Archive
        string archive = Path.Combine(path, string.Format("{0}.zip", Guid.NewGuid().ToString("N")));
        ZipFile.CreateFromDirectory(directory.FullName, archive, level, false);
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        {
            foreach (FileInfo file in files)
            {
                string entryName = SafeFileName(file.Name);
                // Two files with the same name would collide, so the later one gets a random part
                // added before its extension.
                if (zip.GetEntry(entryName) != null) { entryName = String.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(entryName), Path.GetRandomFileName(), Path.GetExtension(entryName)); }
                zip.CreateEntryFromFile(file.FullName, entryName, level);
            }
        }
        
        // Clean up
        directory.Delete(true);

        // Return
        return new FileInfo(archive);
    }

    /// <summary>
    /// Returns a path name that is guaranteed to work on file systems.
    /// </summary>
    /// <param name="name">A folder name.</param>
    /// <returns>The <paramref name="name"/> in a safe to use format.</returns>
    /// <exception cref="System.ArgumentNullException">name</exception>
    public static String SafePathName(String name)
    {
        if (String.IsNullOrWhiteSpace(name)) { throw new ArgumentNullException("name"); }
        return Path.GetInvalidPathChars().Aggregate<char, string>(name, (String current, char character) => current.Replace(character.ToString(), String.Empty));
    }
    public static String SafeFileName(String name)
    {
        if (String.IsNullOrWhiteSpace(name)) { throw new ArgumentNullException("name"); }
        // Besides the platform's invalid characters, the acute accent and the trademark sign are
        // removed and en dashes become hyphens: "Q1–Report™.txt" becomes "Q1-Report.txt".
        return new List<char>(Path.GetInvalidFileNameChars()) { '´', '™' }.Aggregate<char, string>(name, (String current, char character) => current.Replace(character.ToString(), String.Empty)).Replace("–", "-");
    }
    #endregion
}

using System;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace Mivatix.Exporting.Data;

/// <summary>
/// Exports a DataTable to XML format.
/// </summary>
/// <seealso cref="Mivatix.Exporting.Data.FileExport" />
public sealed class XmlFileExport : FileExport
{
    /// <summary>
    /// Initializes a new instance of the <see cref="XmlFileExport" /> class.
    /// </summary>
    /// <param name="saveLocation">The save location.</param>
    public XmlFileExport(string saveLocation)
        : base(saveLocation)
    {
    }

    /// <summary>
    /// Gets the default file extension.
    /// </summary>
    public override string DefaultFileExtension => "xml";

    /// <summary>
    /// Takes the <see cref="DataTable" /> and exports it to XML format.
    /// </summary>
    /// <param name="table">The table to export.</param>
    /// <param name="fileName">The optional file name.</param>
    /// <returns>Returns a fully qualified path to the file.</returns>
    /// <exception cref="System.ArgumentNullException">table</exception>
    /// <exception cref="System.ArgumentException">table - The number of columns must be greater than zero.</exception>
    public override FileInfo Export(DataTable table, string fileName = null)
    {
        // Validate
        if (table == null) { throw new ArgumentNullException("table"); }
        if (table.Columns.Count == 0) { throw new ArgumentException("The number of columns in the DataTable must be greater than zero.", "table"); }
        // Timing starts after validation and covers path generation and writing.
        Stopwatch timer = Stopwatch.StartNew();

        // Write file
        fileName = GenerateValidFileFullName(table, fileName);
        // Passing true also writes child tables reached through relations.
        table.WriteXml(fileName, true);

        // Return
        timer.Stop();
        // Unlike the delimited export, this message is formatted with the current culture.
        OnComplete(new ProcessCompleteEventArgs(timer, String.Format("Exported {0} records to \"{1}\" in {2}.", table.Rows.Count, fileName, timer.Elapsed)));
        return new FileInfo(fileName);
    }
}

/*
 * Writes a DataTable to a delimited text file in the base class's save folder: first a header row
 * of column names, then one line per data row. It reports progress after each row and finishes
 * with a completion message that includes the elapsed time. Each value is converted with the
 * invariant culture, blanks become EmptyDataValue, line breaks inside strings become
 * NewLineReplacement, and dates become ISO 8601 text before qualifying. Settings come from the
 * Options object, which starts as a fresh copy of the defaults and can be changed before Export
 * runs.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Mivatix.Exporting.Data;

public sealed class DelimitedTextFileExport : FileExport
{
    #region Properties
    /// <summary>
    /// Returns the same mutable instance on every access, so callers change the delimiter or
    /// qualifier here before calling Export.
    /// </summary>
    public ExportOptions Options { get { return _Options; } }

    private readonly ExportOptions _Options;
    #endregion

    #region Constructors
    public DelimitedTextFileExport(String saveLocation)
        : base(saveLocation)
    {
        _Options = ExportOptions.Default;
    }
    #endregion

    public override string DefaultFileExtension => "txt";

    public class ExportOptions
    {
        #region Properties
        public String EmptyDataValue { get; set; }
        public String DataQualifier { get; set; }
        public String Delimiter { get; set; }
        public String NewLineReplacement { get; set; }
        #endregion

        #region Statics
        public static ExportOptions Default
        {
            get
            {
                return new ExportOptions()
                {
                    EmptyDataValue = String.Empty,
                    DataQualifier = String.Empty,
                    Delimiter = "|",
                    NewLineReplacement = "¶",
                };
            }
        }
        #endregion
    }

    #region Methods
    public override FileInfo Export(DataTable table, String fileName = null)
    {
        // Validate
        if (table == null) { throw new ArgumentNullException("table"); }
        if (table.Columns.Count == 0) { throw new ArgumentException("The number of columns in the DataTable must be greater than zero.", "table"); }

        Stopwatch timer = Stopwatch.StartNew();

        // Create Path
        String path = GenerateValidFileFullName(table, fileName);
        using (StreamWriter file = File.CreateText(path))
        {
            // Variables
            Int32 row = 0;
            Int32 column = 0;

            // Create Header
            OnProgressUpdated(new ProcessProgressEventArgs(row, "Creating header row..."));
            for (column = 0; column <= table.Columns.Count - 1; column++)
            {
                // A delimiter goes before every column except the first, so three columns give
                // "A|B|C". Column names are written as they are, with no qualifier or replacement.
                if (column > 0) { file.Write(Options.Delimiter); }
                file.Write(table.Columns[column].ColumnName);
            }
            file.WriteLine();

            // Write Rows
            for (row = 0; row <= table.Rows.Count - 1; row++)
            {
                for (column = 0; column <= table.Columns.Count - 1; column++)
                {
                    Object item = table.Rows[row][column];
                    // The invariant culture keeps number formatting fixed, so 1.5 is written as
                    // "1.5" whatever the thread's culture is.
                    String element = Convert.ToString(item, CultureInfo.InvariantCulture);
                    // Null and DBNull convert to an empty string, so they are replaced here, along
                    // with strings that hold only whitespace.
                    if (String.IsNullOrWhiteSpace(element)) { element = Options.EmptyDataValue; }
                    if (column > 0) { file.Write(Options.Delimiter); }

                    // Deal with string specialties.
                    if (item is String) { element = element.Replace(Environment.NewLine, Options.NewLineReplacement).Replace("\n", Options.NewLineReplacement); }

                    // Deal with DateTime specialties.
                    if (item is DateTimeOffset) { element = ((DateTimeOffset)item).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture); } // ISO 8601
                    else if (item is DateTime) { element = ((DateTime)item).ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture); } // ISO 8601

                    // Dates were already turned into ISO 8601 text: offsets keep milliseconds and
                    // the zone, plain DateTime values carry neither. The qualifier wraps each
                    // value on both sides, and qualifiers inside a value are doubled. With no
                    // qualifier set, a value holding the delimiter or a quote is wrapped in quotes.
                    String qualifier = String.IsNullOrEmpty(Options.DataQualifier) ? "\"" : Options.DataQualifier;
                    Boolean wrap = String.IsNullOrEmpty(Options.DataQualifier) && (element.Contains(Options.Delimiter) || element.Contains(qualifier));
                    element = element.Replace(qualifier, qualifier + qualifier);
                    if (wrap) { element = qualifier + element + qualifier; }
                    file.Write(String.Format(CultureInfo.InvariantCulture, "{0}{1}{0}", Options.DataQualifier, element));
                }
                file.WriteLine();
                // The count passed is the number of data rows written so far, excluding the
                // header.
                OnProgressUpdated(new ProcessProgressEventArgs(row + 1, String.Format(CultureInfo.InvariantCulture, "Exporting data row ({0}) to file...{1}", row + 1, Environment.NewLine)));
            }
            file.Flush();
            file.Close();
        }

        timer.Stop();
        FileInfo info = new FileInfo(path);
        OnComplete(new ProcessCompleteEventArgs(timer, String.Format(CultureInfo.InvariantCulture, "Exported {0} records to \"{1}\" in {2}.", table.Rows.Count, info.FullName, timer.Elapsed)));
        return info;
    }
    #endregion
}

/*
 * Checks the exporters end to end on real files: calendar text built from events and alarms,
 * delimited and XML dumps of a DataTable, and zip archives of existing files. TempDir gives each
 * test its own folder, writes input files into it and deletes it on dispose, so tests never share
 * paths. Exporters raise ProgressUpdated with a running count and Completed with a message. The
 * tests record both to check counts and order.
 */
using System.Data;
using System.IO.Compression;
using Mivatix.Exporting;
using Mivatix.Exporting.Calendar;
using Mivatix.Exporting.Data;

namespace Libraries.Tests;

public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("libtests").FullName;
    /// <summary>
    /// Creates any missing parent folders first, so names such as "a/x.txt" work, then returns the
    /// full path.
    /// </summary>
    public string File(string name, string text)
    {
        var p = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllText(p, text);
        return p;
    }
    /// <summary>
    /// Deletes the folder together with everything written under it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

public class CalendarExportTests
{
    [Fact]
    public void Export_writes_calendar_with_event_alarm_and_reports()
    {
        var start = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var ev = new CalendarEvent("id-1", start, start.AddHours(1), "Review", "mailto:a@b.org", "Room 1", "Notes") { URL = "https://x.test" };
        // A trigger of minus 90 minutes must come out as -PT1H30M, inside the event and before
        // END:VEVENT.
        ev.Alarms.Add(new CalendarAlarm(TimeSpan.FromMinutes(-90)));
        using var export = new CalendarExport();
        export.Events.Add(ev);
        var progress = new List<int>();
        string? done = null;
        export.ProgressUpdated += (_, e) => progress.Add(e.CurrentValue);
        export.Completed += (_, e) => done = e.Message;

        var ics = export.Export(CalendarExport.CalendarMethod.PUBLISH);

        // Line endings are normalised before matching, so the check holds whatever newline the
        // exporter writes.
        Assert.StartsWith("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Mivatix//Mivatix//", ics.ReplaceLineEndings("\r\n"));
        foreach (var line in new[] { "METHOD:PUBLISH", "BEGIN:VEVENT", "DTSTART:20240102T030405Z", "DTEND:20240102T040405Z",
                     "UID:id-1", "URL:https://x.test", "PRIORITY:5", "TRIGGER:-PT1H30M", "ACTION:DISPLAY", "DESCRIPTION:Reminder", "END:VEVENT", "END:VCALENDAR" })
            Assert.Contains(line + "\r\n", ics.ReplaceLineEndings("\r\n"));
        Assert.True(ics.IndexOf("END:VALARM") < ics.IndexOf("END:VEVENT"));
        // One event yields progress values 0 and 1.
        Assert.Equal(new[] { 0, 1 }, progress);
        Assert.StartsWith("Export Completed", done);
    }

    /// <summary>
    /// Whole weeks use the W form, but minus 14 days stays in days, and a zero span becomes PT0S.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0, 0, "PT0S")]
    [InlineData(7, 0, 0, 0, "P7D")]
    [InlineData(14, 0, 0, 0, "P2W")]
    [InlineData(1, 2, 3, 4, "P1DT2H3M4S")]
    [InlineData(-14, 0, 0, 0, "-P14D")]
    public void Alarm_trigger_is_iso_duration(int d, int h, int m, int s, string expected)
    {
        var alarm = new CalendarAlarm(new TimeSpan(d, h, m, s)) { Action = CalendarAlarm.AlarmAction.AUDIO };
        var text = alarm.ToString().ReplaceLineEndings("\n");
        Assert.Contains("TRIGGER:" + expected + "\n", text);
        Assert.Contains("ACTION:AUDIO", text);
    }

    [Fact]
    public void Event_without_end_is_all_day_and_without_url()
    {
        // No end time makes the event all-day, written as a DATE value. High priority is written
        // as 9, against the default of 5 checked above.
        var ev = new CalendarEvent("u", new DateTime(2024, 5, 6, 0, 0, 0, DateTimeKind.Utc), null, "s", "o", "l", "d") { Priority = CalendarEvent.PriorityLevel.High };
        var text = ev.ToString();
        Assert.Contains("DTSTART;VALUE=DATE:20240506\r\n", text);
        Assert.Contains("PRIORITY:9", text);
        Assert.DoesNotContain("URL:", text);
    }

    [Fact]
    public void Event_text_values_are_escaped()
    {
        var ev = new CalendarEvent("u", DateTime.UtcNow, null, "s", "o", "l", "line1\nline2;a,b");
        ev.Alarms.Add(new CalendarAlarm(TimeSpan.Zero) { Description = "x\ny" });
        var text = ev.ToString();
        // Newline, semicolon and comma are escaped with a backslash, so each value stays on one
        // physical line.
        Assert.Contains("DESCRIPTION:line1\\nline2\\;a\\,b\r\n", text);
        Assert.Contains("DESCRIPTION:x\\ny\r\n", text);
        Assert.DoesNotContain(text.Split('\n'), l => l.StartsWith("line2") || l.StartsWith("y"));
    }
}

public class DataExportTests
{
    static DataTable Table()
    {
        var t = new DataTable("Orders");
        t.Columns.Add("Name", typeof(string));
        t.Columns.Add("When", typeof(DateTime));
        t.Columns.Add("At", typeof(DateTimeOffset));
        t.Columns.Add("Qty", typeof(int));
        // The name mixes the platform newline with a bare \n, to check that both kinds are
        // replaced.
        t.Rows.Add("a" + Environment.NewLine + "b\nc", new DateTime(2024, 1, 2, 13, 4, 5), new DateTimeOffset(2024, 1, 2, 3, 4, 5, 6, TimeSpan.FromHours(2)), 1);
        t.Rows.Add(" ", DBNull.Value, DBNull.Value, 2);
        return t;
    }

    [Fact]
    public void Delimited_export_writes_header_rows_and_reports()
    {
        using var dir = new TempDir();
        using var export = new DelimitedTextFileExport(dir.Path);
        // The qualifier wraps every data value but not the header. Blank text and DBNull both
        // become the empty value "-".
        export.Options.DataQualifier = "\"";
        export.Options.EmptyDataValue = "-";
        var progress = new List<int>();
        ProcessCompleteEventArgs? done = null;
        export.ProgressUpdated += (_, e) => progress.Add(e.CurrentValue);
        export.Completed += (_, e) => done = e;

        var file = export.Export(Table());

        // Without a given name, the file is named after the table plus eight word characters, with
        // a .txt extension.
        Assert.Matches(@"^Orders_\w{8}\.txt$", file.Name);
        Assert.Equal(new[] {
            "Name|When|At|Qty",
            "\"a¶b¶c\"|\"2024-01-02T13:04:05\"|\"2024-01-02T03:04:05.006+02:00\"|\"1\"",
            "\"-\"|\"-\"|\"-\"|\"2\"" }, File.ReadAllLines(file.FullName));
        // Two rows give progress 0, 1 and 2. The completion message carries the row count, and its
        // timer has stopped.
        Assert.Equal(new[] { 0, 1, 2 }, progress);
        Assert.Contains("Exported 2 records", done!.Message);
        Assert.False(done.Timer.IsRunning);
    }

    [Fact]
    public void Delimited_export_quotes_values_holding_the_delimiter()
    {
        using var dir = new TempDir();
        var table = new DataTable("T");
        table.Columns.Add("A");
        table.Columns.Add("B");
        table.Rows.Add("a|b", "c");
        // With no qualifier set, only the value holding the pipe delimiter is quoted.
        Assert.Equal("\"a|b\"|c", File.ReadAllLines(new DelimitedTextFileExport(dir.Path).Export(table).FullName)[1]);
    }

    [Fact]
    public void Xml_export_reads_back()
    {
        using var dir = new TempDir();
        // With a given name, the .xml extension is added. DataSet.ReadXml restores both rows with
        // the newlines intact.
        var file = new XmlFileExport(dir.Path).Export(Table(), "out");
        Assert.Equal("out.xml", file.Name);
        var set = new DataSet();
        set.ReadXml(file.FullName);
        var back = set.Tables["Orders"]!;
        Assert.Equal(2, back.Rows.Count);
        Assert.Equal("a" + Environment.NewLine + "b\nc", back.Rows[0]["Name"]);
    }

    [Fact]
    public void Export_replaces_existing_file_and_keeps_given_extension()
    {
        using var dir = new TempDir();
        dir.File("keep.csv", "old content that is longer");
        // An existing file of that name is overwritten, and the .csv extension is kept rather than
        // replaced.
        var file = new DelimitedTextFileExport(dir.Path).Export(Table(), "keep.csv");
        Assert.Equal("keep.csv", file.Name);
        Assert.StartsWith("Name|", File.ReadAllText(file.FullName));
    }

    [Fact]
    public void Export_checks_arguments()
    {
        using var dir = new TempDir();
        // A missing folder, a blank path and a table with no name or columns are each rejected.
        Assert.Throws<DirectoryNotFoundException>(() => new XmlFileExport(Path.Combine(dir.Path, "none")));
        Assert.Throws<ArgumentNullException>(() => new XmlFileExport(" "));
        Assert.Throws<ArgumentException>(() => new DelimitedTextFileExport(dir.Path).Export(new DataTable()));
        Assert.Throws<ArgumentException>(() => new XmlFileExport(dir.Path).Export(new DataTable()));
    }

    [Theory]
    [InlineData(CompressionLevel.NoCompression)]
    [InlineData(CompressionLevel.Optimal)]
    public void Archive_zips_files_at_level_and_renames_clashes(CompressionLevel level)
    {
        using var dir = new TempDir();
        var a = new FileInfo(dir.File("a/x.txt", "one"));
        var b = new FileInfo(dir.File("b/x.txt", new string('z', 5000)));
        // Both inputs are named x.txt, so the second entry gets a suffix in brackets. The 5000
        // repeated characters are stored at exactly 5000 bytes only with NoCompression.
        var zip = FileExport.Archive(new[] { a, b }, dir.Path, level);
        using var archive = ZipFile.OpenRead(zip.FullName);
        Assert.Equal(2, archive.Entries.Count);
        Assert.Equal("x.txt", archive.Entries[0].FullName);
        Assert.Matches(@"^x \(.+\)\.txt$", archive.Entries[1].FullName);
        Assert.Equal(5000, new StreamReader(archive.Entries[1].Open()).ReadToEnd().Length);
        Assert.Equal(level == CompressionLevel.NoCompression, archive.Entries[1].CompressedLength == 5000);
        // The zip goes straight into the given folder, beside the two input folders, and no extra
        // folder is created.
        Assert.Equal(2, Directory.GetDirectories(dir.Path).Length);
    }

    [Fact]
    public void Archive_checks_files()
    {
        // An empty list and a file that does not exist are both rejected.
        Assert.Throws<ArgumentException>(() => FileExport.Archive(Array.Empty<FileInfo>()));
        Assert.Throws<FileNotFoundException>(() => FileExport.Archive(new[] { new FileInfo("/nonexistent/q.txt") }));
    }

    /// <summary>
    /// The en dash becomes a plain hyphen and the trademark sign is dropped.
    /// </summary>
    [Fact]
    public void SafeFileName_strips_invalid_characters() =>
        Assert.Equal("Report - Q1.txt", FileExport.SafeFileName("Report – Q1™.txt"));
}

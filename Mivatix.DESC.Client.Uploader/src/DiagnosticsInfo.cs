/*
 * Captures an exception and its environment, and renders them as a plain-text report.
 * DiagnosticInfo holds the top-level exception and an ordered list of InnerExceptionInfo entries.
 * ToString writes a rule of 80 equals signs, tab-separated header fields, and the bracketed type
 * with its message, then the stack trace and each inner exception in list order.
 */
using System.Text;

namespace Mivatix.DESC.Client;

public sealed class DiagnosticInfo
{
    /// <summary>
    /// Defaults to the local time when the object is created, not when ToString runs.
    /// </summary>
    public DateTimeOffset Timestamp      { get; init; } = DateTimeOffset.Now;
    public string         AppVersion     { get; init; } = string.Empty;
    public string         RuntimeVersion { get; init; } = string.Empty;
    public string         OsDescription  { get; init; } = string.Empty;
    public string         ExceptionType  { get; init; } = string.Empty;
    public string         Message        { get; init; } = string.Empty;
    public string?        StackTrace     { get; init; }
    public bool           IsFatal        { get; init; }

    public IReadOnlyList<InnerExceptionInfo> InnerExceptions { get; init; } = [];

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine(new string('=', 80));
        // The "O" round-trip format keeps the UTC offset in the report.
        sb.AppendLine($"Timestamp:\t{Timestamp:O}");
        sb.AppendLine($"Version:\t{AppVersion}");
        sb.AppendLine($"Runtime:\t{RuntimeVersion}");
        sb.AppendLine($"OS:\t{OsDescription}");
        sb.AppendLine($"Fatal:\t{IsFatal}");
        sb.AppendLine();
        sb.AppendLine($"[{ExceptionType}]");
        sb.AppendLine(Message);

        // A null trace drops the whole section, heading included, while an empty string still
        // prints the heading.
        if (StackTrace is not null)
        {
            sb.AppendLine();
            sb.AppendLine("--- Stack Trace ---");
            sb.AppendLine(StackTrace);
        }

        foreach (var inner in InnerExceptions)
        {
            sb.AppendLine();
            sb.AppendLine($"--- Inner: [{inner.ExceptionType}] ---");
            sb.AppendLine(inner.Message);
            if (inner.StackTrace is not null)
                sb.AppendLine(inner.StackTrace);
        }

        return sb.ToString();
    }
}

public sealed class InnerExceptionInfo
{
    public string  ExceptionType { get; init; } = string.Empty;
    public string  Message       { get; init; } = string.Empty;
    public string? StackTrace    { get; init; }
}

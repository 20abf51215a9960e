/*
 * Runs a console tour of the Mivatix library and the client's common helpers. It covers hashing,
 * password rules, an IP range filter, an XML round trip, mail address parsing and an iCalendar
 * file in the temp folder. It then shows ApiResult success and failure, a time zone label and
 * nested RequestTimeoutScope instances. Each step only prints its own results.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatix;
using Mivatix.DESC.Client;
using Mivatix.Exporting.Calendar;
using Mivatix.Net;
using Mivatix.Security;
using Mivatix.Serialization.Xml;

// Mivatix: hashing, password rules, IP filter, XML round trip, e-mail parsing, iCalendar.
using (var crypto = new Cryptography())
{
    var hash = crypto.CreateHash("s3cret");
    Console.WriteLine($"Hash matches: {crypto.CompareHash("s3cret", hash)}, wrong text: {crypto.CompareHash("guess", hash)}");
}
Console.WriteLine($"Random code: {Cryptography.GenerateRandom(8, Globals.UnambiguousLettersAndNumbers)}");

var policy = new PasswordPolicy();
policy.Rules.Minimum.Length = 10;
policy.Rules.Minimum.NumericCharacters = 1;
Console.WriteLine(policy.Rules.ToReadableString());

var office = new IPFilterItem([new IPRange(IPAddress.Parse("192.168.1.0"), IPAddress.Parse("192.168.1.255"))], IPFilterType.Allow);
foreach (var ip in new[] { "192.168.1.20", "10.0.0.1" })
    Console.WriteLine($"{ip}: {office.CheckAddress(IPAddress.Parse(ip))}");

// Body is a CData assigned from a string whose text holds a '<' that plain XML text would have to
// escape. The next line reads Body back from the produced XML.
var xml = new Note { Title = "Upload", Body = "size < 2 GB" }.Serialize();
Console.WriteLine($"XML: {xml}");
Console.WriteLine($"Back: {Note.Deserialize(xml).Body}");

foreach (var address in Globals.ParseAddresses("Ann Lee <ann@example.org>; bob@example.org"))
    Console.WriteLine($"Mail: {address.DisplayName} / {address.Address}");

var calendar = new CalendarExport();
var start = new DateTime(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
calendar.Events.Add(new CalendarEvent("upload-1", start, start.AddHours(1), "Upload window", "mailto:ann@example.org", "Online", "Fileset upload"));
var ics = Path.Combine(Path.GetTempPath(), "upload.ics");
File.WriteAllText(ics, calendar.Export(CalendarExport.CalendarMethod.PUBLISH));
Console.WriteLine($"Calendar written to {ics} ({new FileInfo(ics).Length} bytes)");

// Mivatix.DESC.Client.Common: ApiResult, TimeZoneLabel, RequestTimeoutScope.
var ok = await ApiResult.InvokeAsync<int, Problem>(_ => Task.FromResult(42), NullLogger.Instance, default);
Console.WriteLine(ok.TryOk(out var value) ? $"Ok: {value}" : "not ok");
// The delegate throws instead of returning a task, so this shows what InvokeAsync reports for an
// HttpRequestException.
var failed = await ApiResult.InvokeAsync<int, Problem>(_ => throw new HttpRequestException("server down"), NullLogger.Instance, default);
Console.WriteLine(failed.TryFailure(out var error) ? $"Failure: {error.Message}" : "no failure");

Console.WriteLine($"Time zone label: {TimeZoneLabel.For(DateTimeOffset.UtcNow, TimeZoneInfo.Utc)}");
using (RequestTimeoutScope.Begin(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20)))
{
    // The inner scope is disposed before the outer line prints, so that line shows what Current
    // reports once the nested scope ends. The last line prints "none" when Current is null.
    using (RequestTimeoutScope.Begin(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), disableRetry: true))
        Console.WriteLine($"Inner scope: {RequestTimeoutScope.Current}");
    Console.WriteLine($"Outer scope: {RequestTimeoutScope.Current}");
}
Console.WriteLine($"After scopes: {RequestTimeoutScope.Current?.ToString() ?? "none"}");

public class Note : XmlSerialize<Note>
{
    public string Title { get; set; } = "";
    public CData Body { get; set; } = new();
    protected override void Initialize() { }
}

/// <summary>
/// Used as the failure type argument of ApiResult.InvokeAsync above.
/// </summary>
public record Problem(string Type, string Title, int? Status, string Detail, string Instance) : IProblemDetails;

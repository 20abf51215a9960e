/*
 * Pins the behaviour of the library's core helpers with xUnit facts and theories: a bit set over
 * small integers, mail address and date parsing, hashing, enum tables, LINQ and weather helpers,
 * synchronous waits on async code, logical call context, lock scopes, reflection over private
 * members and date formatting. Each test builds its input inline and checks the helper's output
 * against hand-worked values. Tests that change the process time zone run in their own collection
 * with parallel runs switched off. The TZ variable and the cached local zone are shared by every
 * test in the process.
 */
using System.Net.Mail;
using System.Runtime.Loader;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Mivatix;
using Mivatix.Exporting.Calendar;

namespace Libraries.Tests;

public class IntegizerTests
{
    /// <summary>
    /// The negative value and the repeated 1 are there so the tests also show that they add no
    /// bits.
    /// </summary>
    static readonly Integizer Set = new(new[] { 0, 1, 3, -1, 1 });

    [Fact]
    public void Translate_ors_powers_of_two_of_distinct_non_negative_values()
    {
        // Bits 0, 1 and 3 give 1 + 2 + 8 = 11. The -1 adds nothing, and the second 1 sets the same
        // bit again.
        Assert.Equal(11L, Set.Translate());
        // The explicit cast to long must give the same value as Translate.
        Assert.Equal(11L, (long)Set);
        Assert.Equal(0L, new Integizer(Array.Empty<int>()).Translate());
    }

    /// <summary>
    /// 11 holds exactly the set's bits, and 0 holds no bits, so it is trivially contained. 15 also
    /// needs bit 2 (value 4), which the set lacks.
    /// </summary>
    [Theory]
    [InlineData(11, true)]
    [InlineData(0, true)]
    [InlineData(15, false)]
    public void Contains_checks_every_bit(long value, bool expected) => Assert.Equal(expected, Set.Contains(value));

    /// <summary>
    /// Bits 0 to 62 together make up long.MaxValue, so this passes only if the check reaches bit
    /// 62.
    /// </summary>
    [Fact]
    public void Contains_stops_at_bit_62() => Assert.True(new Integizer(Enumerable.Range(0, 63)).Contains(long.MaxValue));
}

public class GlobalsTests
{
    enum E { A = 1, B = 4 }

    /// <summary>
    /// The cases expect a domain without a dot to be rejected, and a display name with an
    /// apostrophe to be accepted when the address is in angle brackets.
    /// </summary>
    [Theory]
    [InlineData("a.b+c@mail.example.org", true)]
    [InlineData("John O'Neil <j@example.org>", true)]
    [InlineData("a@example", false)]
    [InlineData("John <j@example>", false)]
    [InlineData(" ", false)]
    public void IsValidEmailAddress_accepts_bare_and_named_forms(string value, bool expected) =>
        Assert.Equal(expected, Globals.IsValidEmailAddress(value));

    [Fact]
    public void ParseAddresses_splits_and_parses_both_forms()
    {
        // Semicolons and commas both separate entries, and a space after a separator is allowed.
        var list = Globals.ParseAddresses("a@x.org; John Doe <j@x.org>,b@x.org").ToList();
        Assert.Equal(new[] { "a@x.org", "j@x.org", "b@x.org" }, list.Select(m => m.Address));
        Assert.Equal("John Doe", list[1].DisplayName.Trim());
        // A null list yields an empty sequence. A blank single address throws
        // ArgumentNullException, while a malformed one throws FormatException.
        Assert.Empty(Globals.ParseAddresses(null!));
        Assert.Throws<FormatException>(() => Globals.ParseAddress("not an address"));
        Assert.Throws<ArgumentNullException>(() => Globals.ParseAddress(" "));
    }

    [Fact]
    public void MD5Checksum_hashes_whole_stream_and_file()
    {
        using var dir = new TempDir();
        var stream = new MemoryStream(Encoding.ASCII.GetBytes("abc"));
        // Position is left at the end, yet the digest matches that of a file with the same three
        // bytes, so the stream is hashed from its start.
        stream.Position = 3;
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Globals.MD5Checksum(stream));
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Globals.MD5Checksum(dir.File("f", "abc")));
    }

    /// <summary>
    /// The second case has angle brackets that form no tag, so a plain comparison is not taken for
    /// markup.
    /// </summary>
    [Theory]
    [InlineData("plain <b>bold</b>", true)]
    [InlineData("1 < 2 and 3 > 2", false)]
    [InlineData("", false)]
    public void IsHTML_finds_tags(string content, bool expected) => Assert.Equal(expected, Globals.IsHTML(content));

    [Fact]
    public void Enum_helpers_pair_names_and_values()
    {
        Assert.Equal(new[] { E.A, E.B }, Globals.CreateEnumerable<E>());
        var table = Globals.CreateHashtable<E>();
        // The hashtable is keyed by each member's numeric value as a string and holds its name.
        // The dictionary maps names to the values.
        Assert.Equal(("A", "B"), (table["1"], table["4"]));
        Assert.Equal(new Dictionary<string, object> { ["A"] = 1, ["B"] = 4 }, Globals.CreateDictionary<E>());
    }

    /// <summary>
    /// Blank or unparsable text gives null rather than throwing, and valid text parses the same as
    /// with DateTime.Parse.
    /// </summary>
    [Theory]
    [InlineData(" ", null)]
    [InlineData("nope", null)]
    [InlineData("2024-01-02T03:04:05", "2024-01-02T03:04:05")]
    public void ParseDateTimeNullable_gives_null_for_blank_or_bad_text(string? text, string? expected) =>
        Assert.Equal(expected == null ? null : DateTime.Parse(expected), Globals.ParseDateTimeNullable(text!));

    [Fact]
    public void ParseDateTimeOffsetNullable_keeps_offset()
    {
        // The +02:00 offset survives parsing instead of being converted to local time.
        Assert.Equal(TimeSpan.FromHours(2), Globals.ParseDateTimeOffsetNullable("2024-01-02T03:04:05+02:00")!.Value.Offset);
        Assert.Null(Globals.ParseDateTimeOffsetNullable("nope"));
    }
}

public class SystemExtensionTests
{
    [Fact]
    public void HierarchyNode_equality_and_order_use_item_only()
    {
        var a = new HierarchyNode<string>("a");
        IComparable<HierarchyNode<string>> b = new HierarchyNode<string>("b");
        // Nodes wrapping equal items are equal, and a node compares greater than null.
        Assert.True(a.Equals(new HierarchyNode<string>("a")));
        Assert.False(a.Equals(null));
        Assert.True(b.CompareTo(a) > 0);
        Assert.True(b.CompareTo(null) > 0);
    }

    [Fact]
    public void Linq_helpers()
    {
        var items = Enumerable.Range(1, 10).ToList();
        Assert.Equal(1, items.ToQueue().Dequeue());
        var map = new Dictionary<string, int> { ["a"] = 0 };
        Assert.Equal((0, 9), (map.ValueOrDefault("a", 5), map.ValueOrDefault("b", 9)));
        // Shuffle keeps every element exactly once, so sorting the result gives back 1 to 10.
        Assert.Equal(items, CoreLinqExtensionMethods.Shuffle(items).Order());
        // Ten items in groups of three leave a last group of one. A size of zero is rejected.
        Assert.Equal(new[] { 3, 3, 3, 1 }, items.Partition(3).Select(p => p.Count()));
        Assert.Throws<ArgumentOutOfRangeException>(() => items.Partition(0));
        // Page 3 of size 2 skips (3 - 1) × 2 = 4 ordered items and takes 5 and 6, so pages count
        // from one.
        Assert.Equal(new[] { 5, 6 }, items.AsQueryable().OrderBy(i => i).ApplyPaging((3, 2)));
        // Key 0 groups the even numbers 2 to 10, and Transform maps each value inside its group.
        var lookup = items.ToLookup(i => i % 2).Transform(i => i * 10);
        Assert.Equal(new[] { 20, 40, 60, 80, 100 }, lookup[0]);
    }

    [Fact]
    public void Temperature_conversions()
    {
        Assert.Equal(212, 100d.ToFahrenheit(), 6);
        Assert.Equal(100, 212d.ToCelsius(), 6);
        Assert.Equal(212, 100f.ToFahrenheit(), 4);
    }

    [Theory]
    [InlineData(20, 50, 19.361)]   // below 80 °F: simple formula, 66.85 °F
    [InlineData(32.22, 50, 35.0)]  // 90 °F at 50 % is about 95 °F in the NWS table
    public void HeatIndex_in_celsius(double celsius, double humidity, double expected) =>
        Assert.Equal(expected, celsius.HeatIndex(humidity), 0.5);

    /// <summary>
    /// At 20 °C and 50 % humidity the dew point is about 9.3 °C, accepted within 0.1.
    /// </summary>
    [Fact]
    public void DewPoint_at_half_humidity() => Assert.Equal(9.3, 20d.DewPoint(50), 0.1);
}

public class UtilityTests
{
    /// <summary>
    /// The counter feeds into Add, and the string constructor is the one picked when the proxy is
    /// built with a string argument.
    /// </summary>
    class Hidden
    {
        private int _count = 2;
        private string Name { get; set; } = "n";
        private int Add(int a, int b) => a + b + _count;
        private Hidden() { }
        private Hidden(string name) => Name = name;
    }

    [Fact]
    public void AsyncUtil_runs_sync_and_rethrows_original()
    {
        Assert.Equal(5, AsyncUtil.RunSync(async () => { await Task.Yield(); return 5; }));
        // The thrown type must be the task's own exception, not a wrapper around it.
        Assert.Throws<InvalidOperationException>(() => AsyncUtil.RunSync(async () => { await Task.Yield(); throw new InvalidOperationException(); }));
    }

    [Fact]
    public async Task CallContext_flows_down_not_back()
    {
        CallContext.LogicalSetData("k", "parent");
        await Task.Run(() =>
        {
            // The child task sees the parent's value, but its own write stays in its copy of the
            // context and does not flow back.
            Assert.Equal("parent", CallContext.LogicalGetData("k"));
            CallContext.LogicalSetData("k", "child");
        });
        Assert.Equal("parent", CallContext.LogicalGetData("k"));
        Assert.Null(CallContext.LogicalGetData("unknown"));
        // The typed CallContext<string> keeps its own store, so a value set through the untyped
        // class under the same key is not seen.
        Assert.Null(CallContext<string>.LogicalGetData("k"));
    }

    [Theory]
    [InlineData(ReaderWriteLockType.Read)]
    [InlineData(ReaderWriteLockType.Write)]
    [InlineData(ReaderWriteLockType.UpgradeableRead)]
    public void ReaderWriteLockDisposable_holds_lock_for_scope(ReaderWriteLockType type)
    {
        using var rw = new ReaderWriterLockSlim();
        Func<bool> held = type switch
        {
            ReaderWriteLockType.Read => () => rw.IsReadLockHeld,
            ReaderWriteLockType.Write => () => rw.IsWriteLockHeld,
            _ => () => rw.IsUpgradeableReadLockHeld,
        };
        // The lock of the requested kind is held inside the using scope and released when it is
        // disposed.
        using (new ReaderWriteLockDisposable(rw, type)) Assert.True(held());
        Assert.False(held());
    }

    [Fact]
    public void PrivateMemberAccessProxy_reaches_private_members()
    {
        // Passing "x" makes the proxy call the private string constructor, so Name starts as "x".
        dynamic proxy = PrivateMemberAccessProxy.FromType(typeof(UtilityTests).Assembly, "Hidden", "x")!;
        Assert.Equal("x", (string)proxy.Name);
        proxy._count = 10;
        proxy.Name = "y";
        // With _count set to 10, Add returns 1 + 2 + 10 = 13, which shows the field write reached
        // the instance.
        Assert.Equal(13, (int)proxy.Add(1, 2));
        Assert.Equal("y", (string)proxy.Name);
        // An unknown member fails in the dynamic binder. A null passed for an int parameter is
        // rejected as an ArgumentException.
        Assert.Throws<RuntimeBinderException>(() => proxy.Missing);
        Assert.Throws<ArgumentException>(() => proxy.Add(null, 1));
        // No constructor takes an int, so FromType returns null.
        Assert.Null(PrivateMemberAccessProxy.FromType(typeof(UtilityTests).Assembly, "Hidden", 1));
    }

    [Fact]
    public void DateTimeFormatHelper_formats_each_kind()
    {
        // UTC values get a Z suffix and unspecified ones get none. Offsets come out with a 12-hour
        // clock and the offset appended.
        Assert.Equal("2024-01-02T03:04:05Z", DateTimeFormatHelper.ConvertToXmlFormat(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
        Assert.Equal("2024-01-02T03:04:05", DateTimeFormatHelper.ConvertToXmlFormat(new DateTime(2024, 1, 2, 3, 4, 5)));
        Assert.Equal("2024-01-02 03:04 PM +02:00", DateTimeFormatHelper.ConvertToXmlFormat(new DateTimeOffset(2024, 1, 2, 15, 4, 5, TimeSpan.FromHours(2))));
    }
}

/// <summary>
/// Turning off parallel runs for this collection keeps the TZ change from reaching tests that run
/// at the same time.
/// </summary>
[CollectionDefinition("LocalTimeZone", DisableParallelization = true)]
public class LocalTimeZoneCollection { }

[Collection("LocalTimeZone")]
public class LocalTimeZoneTests
{
    // Runs the action with the process time zone east of UTC, then restores it.
    static void InTokyo(Action action)
    {
        var old = Environment.GetEnvironmentVariable("TZ");
        try
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clearing the cache makes TimeZoneInfo.Local read TZ again. The finally block
            // restores the old value and clears again, so later tests see the usual zone.
            TimeZoneInfo.ClearCachedData();
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", old);
            TimeZoneInfo.ClearCachedData();
        }
    }

    // A fresh load context runs the static constructor again, here east of UTC.
    [Fact]
    public void DateTimeFormatHelper_initializes_east_of_utc() => InTokyo(() =>
    {
        // The collectible context loads the same assembly file fresh, so the type's static fields
        // are set again under Tokyo time.
        var type = new AssemblyLoadContext("tz", true).LoadFromAssemblyPath(typeof(DateTimeFormatHelper).Assembly.Location).GetType(typeof(DateTimeFormatHelper).FullName!)!;
        var minimum = (DateTimeOffset)type.GetField(nameof(DateTimeFormatHelper.SQLServerDateTimeOffsetMinimum))!.GetValue(null)!;
        // The minimum must still be DateTime.MinValue in UTC when the local zone is ahead of UTC.
        Assert.Equal(DateTime.MinValue, minimum.UtcDateTime);
    });

    /// <summary>
    /// An event with no end, built from an unspecified date, keeps 6 May as its date under Tokyo
    /// time and ends on the next day.
    /// </summary>
    [Fact]
    public void All_day_event_keeps_its_local_date_and_lasts_one_day() => InTokyo(() =>
        Assert.Contains("DTSTART;VALUE=DATE:20240506\r\nDTEND;VALUE=DATE:20240507\r\n",
            new CalendarEvent("u", new DateTime(2024, 5, 6), null, "s", "o", "l", "d").ToString()));
}

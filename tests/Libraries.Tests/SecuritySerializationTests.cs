/*
 * Checks password hashing, random text, password policy rules and the XML and data-contract
 * serialization bases. XmlSample and ContractSample derive from the generic bases and override
 * Initialize, which supplies the values returned when blank text is deserialized. The policy tests
 * build one rule set and check both the regular expression made from it and its readable
 * description.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mivatix.Security;
using Mivatix.Serialization;
using Mivatix.Serialization.Xml;

namespace Libraries.Tests;

public class CryptographyTests
{
    [Fact]
    public void Hash_compares_with_its_plain_text_only()
    {
        using var crypto = new Cryptography();
        for (var i = 0; i < 50; i++)
        {
            // Fifty different inputs must each compare true with their own hash and false with a
            // different text.
            var hash = crypto.CreateHash("secret" + i);
            Assert.NotEqual("secret" + i, hash);
            Assert.True(crypto.CompareHash("secret" + i, hash), "round trip " + i);
            Assert.False(crypto.CompareHash("other" + i, hash));
        }
    }

    [Fact]
    public void Hash_is_salted_and_legacy_hashes_still_compare()
    {
        using var crypto = new Cryptography();
        var (a, b) = (crypto.CreateHash("secret"), crypto.CreateHash("secret"));
        // Two hashes of the same text differ, so each carries its own salt, yet both verify.
        Assert.NotEqual(a, b);
        Assert.True(crypto.CompareHash("secret", a) && crypto.CompareHash("secret", b));
        // Older stored hashes are a bare SHA-512 of the UTF-16 bytes turned back into a string,
        // and they must still verify.
        var legacy = Encoding.Unicode.GetString(SHA512.HashData(Encoding.Unicode.GetBytes("secret")));
        Assert.True(crypto.CompareHash("secret", legacy));
        Assert.False(crypto.CompareHash("other", legacy));
    }

    /// <summary>
    /// A null hash gives false rather than an exception.
    /// </summary>
    [Fact]
    public void CompareHash_never_throws() => Assert.False(new Cryptography().CompareHash("x", null!));

    [Fact]
    public void GenerateRandom_uses_given_characters()
    {
        var text = Cryptography.GenerateRandom(64, "ab");
        Assert.Equal(64, text.Length);
        Assert.Matches("^[ab]+$", text);
        // With 64 characters drawn from two letters, both letters are expected to appear.
        Assert.Contains('a', text);
        Assert.Contains('b', text);
    }

    /// <summary>
    /// A zero length and a blank character set are each rejected with their own exception type.
    /// </summary>
    [Theory]
    [InlineData(0, "ab", typeof(ArgumentOutOfRangeException))]
    [InlineData(1, " ", typeof(ArgumentNullException))]
    public void GenerateRandom_checks_arguments(int length, string chars, Type error) =>
        Assert.Throws(error, () => Cryptography.GenerateRandom(length, chars));
}

public class PasswordPolicyTests
{
    /// <summary>
    /// Builds rules requiring 8 characters, with at least 1 lowercase, 2 uppercase, 1 digit and 1
    /// symbol, and optionally forbidding repeated characters.
    /// </summary>
    static PasswordPolicy.ComplexityElement Rules(bool noRepeat = false)
    {
        var p = new PasswordPolicy();
        p.Rules.NonRepeatingCharacters = noRepeat;
        p.Rules.Minimum.Length = 8;
        p.Rules.Minimum.LowercaseCharacters = 1;
        p.Rules.Minimum.UppercaseCharacters = 2;
        p.Rules.Minimum.NumericCharacters = 1;
        p.Rules.Minimum.SymbolCharacters = 1;
        return p.Rules;
    }

    /// <summary>
    /// Two x characters in a row fail only when repeats are forbidden. The same password ending in
    /// xy passes.
    /// </summary>
    [Theory]
    [InlineData("abCD12#x", false, true)]
    [InlineData("abCD1#x", false, false)]   // too short
    [InlineData("abcd12#x", false, false)]  // one upper case short
    [InlineData("abCDxy#x", false, false)]  // no digit
    [InlineData("abCD12xx", false, false)]  // no symbol
    [InlineData("ABCD12#X", false, false)]  // no lower case
    [InlineData("abCD12#xx", true, false)]  // repeats
    [InlineData("abCD12#xy", true, true)]
    public void Regular_expression_enforces_rules(string password, bool noRepeat, bool valid) =>
        Assert.Equal(valid, Regex.IsMatch(password, Rules(noRepeat).ToRegularExpression()));

    [Fact]
    public void Readable_text_lists_rules()
    {
        var text = Rules(true).ToReadableString().ReplaceLineEndings("\n");
        // Each rule sits on its own line joined by "and", and each count picks a singular or
        // plural noun.
        Assert.Equal("The password must contain\n at least 8 characters and\n a minimum of 1 lowercase character and\n" +
            " a minimum of 2 uppercase characters and\n a minimum of 1 number character and\n" +
            " a minimum of 1 special symbol character (not a number or letter) and no characters are allowed to repeat.", text);
    }
}

/// <summary>
/// Initialize sets Name to "init", the value a blank deserialize must return.
/// </summary>
public class XmlSample : XmlSerialize<XmlSample>
{
    public string Name { get; set; } = "";
    public CData Body { get; set; } = new();
    public SerializableDateTimeOffset At { get; set; }
    protected override void Initialize() => Name = "init";
}

/// <summary>
/// Initialize sets Count to 7, which the blank-input test expects back.
/// </summary>
[DataContract]
public class ContractSample : DataContractSerialize<ContractSample>
{
    [DataMember] public string Name { get; set; } = "";
    [DataMember] public int Count { get; set; }
    protected override void Initialize() => Count = 7;
}

public class SerializationTests
{
    [Fact]
    public void XmlSerialize_round_trips_with_cdata_and_offset()
    {
        var at = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(-5));
        // The body is written as CDATA so its markup characters survive. The offset is written in
        // round-trip form ending in -05:00.
        var xml = new XmlSample { Name = "n", Body = "a<b>&", At = at }.Serialize();
        Assert.Contains("<![CDATA[a<b>&]]>", xml);
        Assert.Contains("2024-01-02T03:04:05.0000000-05:00", xml);
        var back = XmlSample.Deserialize(xml);
        Assert.Equal("n", back.Name);
        Assert.Equal("a<b>&", (string)back.Body);
        Assert.Equal(at.Offset, ((DateTimeOffset)back.At).Offset);
        // The round trip keeps both the instant and the -05:00 offset.
        Assert.True(back.At == (SerializableDateTimeOffset)at);
    }

    [Fact]
    public void DataContractSerialize_round_trips()
    {
        var back = ContractSample.Deserialize(new ContractSample { Name = "n", Count = 3 }.Serialize());
        Assert.Equal(("n", 3), (back.Name, back.Count));
    }

    [Fact]
    public void Deserialize_blank_gives_new_and_bad_text_throws()
    {
        // Blank or empty text gives a new, initialized instance. Malformed XML throws
        // SerializationException from either base.
        Assert.Equal("init", XmlSample.Deserialize(" ").Name);
        Assert.Equal(7, ContractSample.Deserialize("").Count);
        Assert.Throws<SerializationException>(() => XmlSample.Deserialize("<nope"));
        Assert.Throws<SerializationException>(() => ContractSample.Deserialize("<nope"));
    }

    [Fact]
    public void SerializableDateTimeOffset_compares_values()
    {
        // Implicit conversion from DateTimeOffset lets the comparison operators work. Equals
        // accepts a plain DateTimeOffset but not a string.
        SerializableDateTimeOffset a = DateTimeOffset.UnixEpoch, b = DateTimeOffset.UnixEpoch.AddSeconds(1);
        Assert.True(a < b && b > a && a != b);
        Assert.True(a.Equals(DateTimeOffset.UnixEpoch));
        Assert.False(a.Equals("x"));
    }
}

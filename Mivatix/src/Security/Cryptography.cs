/*
 * Hashes and verifies passwords, and builds random strings. CreateHash derives a 64-byte
 * PBKDF2-SHA512 key from the UTF-16 text and a fresh 16-byte random salt, then returns the
 * prefixed Base64 of salt followed by key. CompareHash reads the prefix to choose between that
 * format and an unsalted SHA512 digest held as text, and returns false rather than throwing. Both
 * hashing paths share one encoding. Only the unsalted path uses the SHA512 instance that Dispose
 * releases. GenerateRandom is static and reads no instance state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Mivatix.Security;

/// <summary>
/// Class to help encapsulate password hashing, comparison, and salting.
/// </summary>
public sealed class Cryptography : IDisposable
{
    private static readonly Lazy<Cryptography> _Instance = new(() => new Cryptography());
    // Salted hashes: prefix, then Base64 of a 16-byte salt followed by a 64-byte PBKDF2-SHA512 hash
    private const string Pbkdf2Prefix = "PBKDF2$";
    /// <summary>
    /// With these sizes the Base64 part always encodes 80 bytes, which gives 108 characters (27
    /// groups of four, the last one padded). A stored value is therefore 115 characters including
    /// the prefix.
    /// </summary>
    private const int SaltSize = 16, Pbkdf2HashSize = 64, Pbkdf2Iterations = 210000;

    // Fields
    private readonly Encoding _Encoding;
    private readonly HashAlgorithm _HashProvider;

    // Constructors
    /// <summary>
    /// Default constructor
    /// </summary>
    public Cryptography()
    {
        // UTF-16 bytes feed both hashing paths, so changing the encoding would stop every stored
        // hash from verifying.
        _Encoding = Encoding.Unicode;
        _HashProvider = SHA512.Create();
    }

    // Properties
    /// <summary>
    /// Gets the name of the hash provider
    /// </summary>
    public string HashProviderName
    {
        // Returns the runtime type name of whatever SHA512 implementation the platform supplied,
        // not a fixed algorithm name.
        get { return this._HashProvider.GetType().Name; }
    }

    /// <summary>
    /// Gets the encoding used when hashing
    /// </summary>
    public Encoding Encoding
    {
        get { return _Encoding; }
    }

    // Methods
    private void ValidateSalts(string[] salts)
    {
        if (salts == null || salts.Length == 0)
        {
            throw new ArgumentException("Must have at least one salt.");
        }

        if (salts.Any((h) => string.IsNullOrWhiteSpace(h)))
        {
            throw new ArgumentException("Salts must not be blank or contain only whitespace");
        }
    }

    /// <summary>
    /// Creates a hash of the prvoided <paramref name="value"/>
    /// </summary>
    /// <param name="value">Value to hash</param>
    /// <returns></returns>
    private byte[] Hash(string value)
    {
        // Empty or whitespace-only text is refused here, and CompareHash turns that refusal into a
        // false result.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Convert text into a byte array
        var valueBytes = _Encoding.GetBytes(value);

        // Hash the byte array
        return _HashProvider.ComputeHash(valueBytes);
    }

    /// <summary>
    /// Creates a PBKDF2 hash of the provided <paramref name="value"/> with the <paramref name="salt"/>
    /// </summary>
    /// <param name="value">Value to hash</param>
    /// <param name="salt">Salt the hash is made with</param>
    /// <returns></returns>
    private byte[] Hash(string value, byte[] salt)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentNullException(nameof(value));
        }

        // The key is stretched with 210000 SHA512 iterations. The same text and salt always give
        // the same 64 bytes, and that is what makes verification possible.
        return Rfc2898DeriveBytes.Pbkdf2(_Encoding.GetBytes(value), salt, Pbkdf2Iterations, HashAlgorithmName.SHA512, Pbkdf2HashSize);
    }

    /// <summary>
    /// Creates a salted PBKDF2 hash of the provided plain text
    /// </summary>
    /// <param name="plainText">Plain text</param>
    /// <returns></returns>
    public string CreateHash(string plainText)
    {
        // Hash it with a new random salt
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Each call draws a new salt, so hashing the same text twice gives different strings.
        // Matching must go through CompareHash, not string equality.
        var hashBytes = Hash(plainText, salt);

        // Convert it to a string that carries the salt
        return Pbkdf2Prefix + Convert.ToBase64String(salt.Concat(hashBytes).ToArray());
    }

    /// <summary>
    /// Compares the provided <paramref name="plainText" /> to the <paramref name="hashedText" />.
    /// </summary>
    /// <param name="plainText">Text to be compared</param>
    /// <param name="hashedText">Hashed value the <paramref name="plainText"/> should match</param>
    /// <returns></returns>
    /// <remarks>This method will never throw an exception.</remarks>
    public bool CompareHash(string plainText, string hashedText)
    {
        try
        {
            // An ordinal prefix test decides the format. Anything without the exact prefix is
            // treated as an unsalted digest.
            if (hashedText.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            {
                // Recompute with the stored salt
                var stored = Convert.FromBase64String(hashedText.Substring(Pbkdf2Prefix.Length));
                // The first 16 stored bytes are the salt and the rest is the key. A truncated
                // value leaves lengths that differ, and FixedTimeEquals returns false for unequal
                // lengths.
                var computed = Hash(plainText, stored.Take(SaltSize).ToArray());
                return CryptographicOperations.FixedTimeEquals(computed, stored.Skip(SaltSize).ToArray());
            }

            // Legacy unsalted hash: hash the plain text as the old CreateHash did
            var hashBytes = _Encoding.GetBytes(_Encoding.GetString(Hash(plainText)));
            // The unsalted digest is turned into UTF-16 text and back into bytes, so it is
            // compared in the same text form in which hashedText holds it.
            var hashedTextBytes = _Encoding.GetBytes(hashedText);

            // Compare the hashes in time independent of where they differ
            return CryptographicOperations.FixedTimeEquals(hashBytes, hashedTextBytes);
        }
        catch (Exception)
        {
            // A null hashedText, bad Base64, blank plainText or a disposed provider all end here
            // as a non-match.
            return false;
        }
    }

    /// <summary>
    /// Each output character is characters[b % characters.Length] for one random byte b from 1 to
    /// 255. For example, with "abc" and b = 7, 7 % 3 = 1 gives 'b'.
    /// </summary>
    public static string GenerateRandom(int length, string characters)
    {
        if (length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Value must be greater than or equal to 1.");
        }

        if (string.IsNullOrWhiteSpace(characters))
        {
            throw new ArgumentNullException(nameof(characters));
        }

        if (characters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(characters), "Value must contain at least 1 character.");
        }

        var data = new byte[length];
        using (var crypto = RandomNumberGenerator.Create())
        {
            crypto.GetNonZeroBytes(data);
        }

        // The random bytes are passed in as state, and the string buffer is filled in place for
        // exactly length characters.
        return string.Create(length, data, (chars, bytes) =>
        {
            for (int i = 0; i < length; i++)
            {
                chars[i] = characters[bytes[i] % characters.Length];
            }
        });
    }

    // IDisposable Members
    public void Dispose()
    {
        // After disposal, CreateHash and prefixed comparisons still work because PBKDF2 does not
        // touch this provider. Unsalted comparisons then always return false.
        if (_HashProvider != null)
        {
            _HashProvider.Dispose();
        }
    }
}

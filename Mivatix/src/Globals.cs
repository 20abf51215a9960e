using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;

namespace Mivatix
{
    public static class Globals
    {
        /// <summary>
        /// Local part is letters, digits and ._%+-. Domain is one or more dot-terminated labels
        /// plus a final run of two or more letters. IP literals and quoted local parts do not
        /// match.
        /// </summary>
        public const String EmailAddressPattern = @"^[a-zA-Z0-9._%+-]+@(?:[a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}$";

        public const String FullDisplayNameAndEmailAddressPattern =
            @"^(?:(?<displayname>[\u0022\w\s\.'-]+)(?<address><[a-zA-Z0-9._%+-]+@(?:[a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}>))+$";

        public const String FullDisplayNameAndEmailAddressFormat = "{0} <{1}>";

        /// <summary>
        /// Spaces left next to addresses after splitting are removed by the Trim in ParseAddresses.
        /// </summary>
        public static readonly String[] EmailAddressDelimiters = { ";", ",", "; ", ", " };

        public const String LettersNumbersAndSymbols =
            "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-+[],/";

        public const String LettersAndNumbers = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Leaves out i, l, o, u and v in both cases, as well as the digits 0 and 1.
        /// </summary>
        public const String UnambiguousLettersAndNumbers = "abcdefghjkmnpqrstwxyzABCDEFGHJKMNPQRSTWXYZ23456789";

        /// <summary>
        /// Determines whether the path is a symbolic link or not.
        /// </summary>
        public static Boolean SymbolicLinkExists(String path)
        {
            // A whitespace-only path also throws ArgumentNullException.
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            // DirectoryInfo.Exists is false for files, so only directory reparse points are
            // reported, junctions included.
            var info = new DirectoryInfo(path);

            return info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// Tries to parse the string into a date time object.  Returns a DateTime object or null.
        /// </summary>
        /// <param name="value">The value.</param>
        public static DateTime? ParseDateTimeNullable(String value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // TryParse uses the current culture, so the same text can parse differently from one
            // culture to another.
            return DateTime.TryParse(value, out var result) ? result : (DateTime?) null;
        }

        /// <summary>
        /// Tries to parse the string into a date time offset object.  Returns a DateTimeOffset object or null.
        /// </summary>
        /// <param name="value">The value.</param>
        public static DateTimeOffset? ParseDateTimeOffsetNullable(String value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return DateTimeOffset.TryParse(value, out var result) ? result : (DateTimeOffset?) null;
        }

        /// <summary>
        /// Returns the MD5 hash of the given sream data.
        /// </summary>
        /// <param name="stream">The <see cref="Stream" /> to generate a hash for.</param>
        /// <returns>Returns the hash of the provided <see cref="Stream" /> object.</returns>
        public static String MD5Checksum(Stream stream)
        {
            // Rewinds seekable streams so the hash covers all of the content. A non-seekable
            // stream is hashed from its current position. The caller keeps ownership and must
            // dispose the stream.
            if (stream.CanSeek)
            {
                stream.Position = 0L;
            }

            using (var md5 = MD5.Create())
            {
                // Produces 32 uppercase hex characters with no dashes.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", String.Empty);
            }
        }

        /// <summary>
        /// http://stackoverflow.com/a/8165380
        /// </summary>
        public static String MD5Checksum(this String filePath)
        {
            // 16777216 is a 16 × 1024 × 1024 byte buffer. FileShare.Read lets others read the file
            // at the same time, but not write to it.
            using (var stream =
                new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 16777216))
            {
                return MD5Checksum(stream);
            }
        }

        /// <summary>
        /// http://stackoverflow.com/a/1732454
        /// </summary>
        public static Boolean IsHTML(String content)
        {
            if (String.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            // A single tag-like match is enough, so plain text containing "<b>" counts as HTML.
            // Matches is lazy, so a timeout exception surfaces at Count.
            var matches = Regex.Matches(content, @"</?\w+((\s+\w+(\s*=\s*(?:"".*?""|'.*?'|[^'"">\s]+))?)+\s*|\s*)/?>",
                RegexOptions.None, TimeSpan.FromSeconds(2));

            return matches.Count > 0;
        }

        /// <summary>
        /// Constructs an <see cref="IEnumerable{T}" /> from an Enum.
        /// </summary>
        /// <typeparam name="T">The type of the Enum.</typeparam>
        /// <seealso cref="Enum" />
        public static IEnumerable<T> CreateEnumerable<T>() where T : Enum
        {
            // Enum.GetValues returns values sorted by their unsigned magnitude, and aliases appear
            // once per name.
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Constructs a <see cref="Hashtable" /> from an Enum.
        /// </summary>
        /// <typeparam name="T">The type of the Enum to convert.</typeparam>
        /// <seealso cref="Enum" />
        public static Hashtable CreateHashtable<T>() where T : Enum
        {
            var type = typeof(T);
            var names = Enum.GetNames(type);
            var values = Enum.GetValues(type);
            var hash = new Hashtable();

            for (var i = 0; i < names.Length; i++)
            {
                // GetNames and GetValues share the same value order, which is what keeps index i
                // pairing each name with its value. Keys are decimal strings. Two names with the
                // same value make Add throw, and values outside Int32 range make Convert throw.
                hash.Add(Convert.ToInt32(values.GetValue(i), CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture),
                    names[i]);
            }

            return hash;
        }

        /// <summary>
        /// Constructs a typed <see cref="IDictionary{TKey, TValue}" /> fromm an Enum type.
        /// </summary>
        /// <typeparam name="T">The type of the Enum to convert.</typeparam>
        /// <seealso cref="Enum" />
        public static IDictionary<String, Object> CreateDictionary<T>() where T : Enum
        {
            var type = typeof(T);
            var names = Enum.GetNames(type);
            var values = Enum.GetValues(type);
            var underlyingType = Enum.GetUnderlyingType(type);
            var dictionary = new Dictionary<String, Object>();

            for (var i = 0; i < names.Length; i++)
            {
                // Values are boxed as the underlying integral type, not the enum. Names are
                // unique, so Add never sees a duplicate.
                dictionary.Add(names[i],
                    Convert.ChangeType(values.GetValue(i), underlyingType, CultureInfo.InvariantCulture));
            }

            return dictionary;
        }

        /// <summary>
        /// https://regex101.com/r/fE9pV0/1
        /// </summary>
        public static Boolean IsValidEmailAddress(String value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Accepts either a bare address or the "Name <address>" form.
            return Regex.IsMatch(value, EmailAddressPattern, RegexOptions.None, TimeSpan.FromSeconds(2)) ||
                   Regex.IsMatch(value, FullDisplayNameAndEmailAddressPattern, RegexOptions.None,
                       TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Parses a <see cref="String" /> object into a <see cref="MailAddress" />.
        /// </summary>
        /// <exception cref="ArgumentNullException" />
        /// <param name="emailAddress">String object containing an email address and the user name or just the email address.</param>
        public static MailAddress ParseAddress(String emailAddress)
        {
            if (String.IsNullOrWhiteSpace(emailAddress))
            {
                throw new ArgumentNullException(nameof(emailAddress));
            }

            // Both patterns are anchored, so a match's Value is always the whole input.
            if (Regex.IsMatch(emailAddress, EmailAddressPattern, RegexOptions.None, TimeSpan.FromSeconds(2)))
            {
                return new MailAddress(Regex.Match(emailAddress, EmailAddressPattern, RegexOptions.None,
                    TimeSpan.FromSeconds(2)).Value);
            }

            if (Regex.IsMatch(emailAddress, FullDisplayNameAndEmailAddressPattern, RegexOptions.None,
                TimeSpan.FromSeconds(2)))
            {
                var match = Regex.Match(emailAddress, FullDisplayNameAndEmailAddressPattern, RegexOptions.None,
                    TimeSpan.FromSeconds(2));
                // The captured name keeps any spaces before "<", and the address group still holds
                // the angle brackets.
                var name = match.Groups["displayname"].Value;

                return new MailAddress(match.Groups["address"].Value, name);
            }

            // Neither pattern matched, so MailAddress decides the result and throws
            // FormatException on text it cannot parse.
            return new MailAddress(emailAddress);
        }

        /// <summary>
        /// Parses a set (semicolon or comma delimited) string of email addresses into a comparable list.
        /// </summary>
        /// <param name="emailAddresses">The email addresses.</param>
        public static IEnumerable<MailAddress> ParseAddresses(String emailAddresses)
        {
            var addresses = new List<MailAddress>();

            if (!String.IsNullOrWhiteSpace(emailAddresses))
            {
                // A display name containing a comma or semicolon is split into separate entries.
                // One entry that fails to parse throws for the whole list. Null or blank input
                // gives an empty list.
                foreach (var address in emailAddresses
                             .Split(EmailAddressDelimiters, StringSplitOptions.RemoveEmptyEntries)
                             .Select(s => s.Trim()))
                {
                    addresses.Add(ParseAddress(address));
                }
            }

            return addresses;
        }

        /// <summary>
        /// http://code.google.com/p/jsreport/issues/detail?id=27#c3
        /// </summary>
        public static void RedirectAssembly(String shortName, Version targetVersion, String publicKeyToken)
        {
            ResolveEventHandler handler = null;

            // The handler is declared first so the lambda can remove itself. Returning null for
            // other names leaves them to other handlers.
            handler = (sender, args) =>
            {
                var requestedAssembly = new AssemblyName(args.Name);

                if (requestedAssembly.Name != shortName)
                {
                    return null;
                }

                requestedAssembly.Version = targetVersion;
                // The "x" name only serves to turn the hex token string into bytes.
                requestedAssembly.SetPublicKeyToken(
                    new AssemblyName("x, PublicKeyToken=" + publicKeyToken)
                        .GetPublicKeyToken());
                requestedAssembly.CultureInfo = CultureInfo.InvariantCulture;

                // Removed before loading, so the handler runs at most once, and the nested
                // Assembly.Load cannot re-enter it.
                AppDomain.CurrentDomain.AssemblyResolve -=
                    handler;

                return Assembly.Load(requestedAssembly);
            };

            AppDomain.CurrentDomain.AssemblyResolve += handler;
        }

        /// <summary>
        /// http://stackoverflow.com/a/2288727
        /// </summary>
        public static String GetCurrentMethodName(
            [CallerMemberName] String name = null)
        {
            // The compiler fills in the caller's member name. Passing an argument explicitly
            // overrides it.
            return name;
        }
    }
}

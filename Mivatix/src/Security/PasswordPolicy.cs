/*
 * Holds a password policy that maps to XML rooted at policy.password. A complexity element carries
 * character-count rules and a storage element carries reuse and change-wait settings.
 * XmlSerializer builds objects through their parameterless constructors, and each of those creates
 * its child objects, so parts the XML leaves out stay non-null with zero values. ComplexityElement
 * renders the minimum counts either as one anchored regular expression built from lookaheads or as
 * an English sentence. Both renderings skip zero counts and neither uses the additional pattern.
 * No password is checked in these classes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Mivatix.Security;

[XmlRoot(ElementName = "policy.password", Namespace = "")]
public sealed class PasswordPolicy
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordPolicy" /> class.
    /// </summary>
    public PasswordPolicy()
    {
        // Creating the children here means ToString and the rule renderers can dereference Rules
        // and Storage without null checks, unless a caller later assigns null.
        Initialize();
    }

    #region "Properties"

    /// <summary>
    /// Gets or sets the complexity.
    /// </summary>
    /// <value>The complexity.</value>
    [XmlElement(ElementName = "complexity")]
    public ComplexityElement Rules { get; set; }

    /// <summary>
    /// Gets or sets the storage.
    /// </summary>
    /// <value>The storage.</value>
    [XmlElement(ElementName = "storage")]
    public StorageElement Storage { get; set; }

    #endregion

    #region "Members"

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    private void Initialize()
    {
        Rules = new ComplexityElement();
        Storage = new StorageElement();
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.AppendLine("Rules:");
        // This calls through to Minimum.ToString, so it throws if Rules or its Minimum has been
        // set to null.
        builder.AppendLine(this.Rules.ToString());
        builder.AppendLine();

        builder.AppendLine("Storage:");
        builder.Append(this.Storage.ToString());

        return builder.ToString();
    }
    #endregion

    #region Nested Types
    /// <summary>
    /// Groups the complexity rules. Defaults are no minimums, repeats allowed and an empty
    /// additional pattern.
    /// </summary>
    [XmlRoot(ElementName = "complexity", Namespace = "")]
    [Serializable()]
    public class ComplexityElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComplexityElement" /> class.
        /// </summary>
        public ComplexityElement()
        {
            Minimum = new MinimumElement();
            AdditionalPattern = new AdditionalPatternElement();
        }

        #region "Properties"

        /// <summary>
        /// Gets or sets a value indicating whether repeating characters are disallowed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if repeating characters are not allowed; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute(AttributeName = "repeatingCharacters")]
        public bool NonRepeatingCharacters { get; set; }

        /// <summary>
        /// Gets or sets the minimum.
        /// </summary>
        /// <value>The minimum.</value>
        [XmlElement(ElementName = "minimum")]
        public MinimumElement Minimum { get; set; }

        /// <summary>
        /// Gets or sets the additional pattern.
        /// </summary>
        /// <value>The additional pattern.</value>
        [XmlElement(ElementName = "additionalPattern")]
        public AdditionalPatternElement AdditionalPattern { get; set; }

        #endregion

        #region "Methods"

        public override string ToString()
        {
            // The flag is negated because the text reports whether repeats are allowed. The
            // additional pattern prints as its Message.
            return string.Format("Repeating Characters Allowed: {0}, Minimum: {1}, Additional Pattern: {2} ",
                !NonRepeatingCharacters, Minimum.ToString(), AdditionalPattern);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public string ToRegularExpression()
        {
            // Builds one regex out of zero-width lookaheads that all start at position 0, so every
            // rule must hold at once. For example, Length 8, Numeric 2 and NonRepeating give
            // "^(?!.*(.)\1)(?=^.{8,}$)(?=(.*[0-9]){2,}).*$". With every count at zero the result
            // is "^.*$".
            var builder = new StringBuilder();

            builder.Append("^");

            if (this.NonRepeatingCharacters)
            {
                // Rejects any character followed directly by the same character, so "aab" fails
                // while "aba" passes.
                builder.Append(@"(?!.*(.)\1)");
            }

            if (Minimum.Length > 0)
            {
                builder.AppendFormat(MinimumElement.LengthPattern, Minimum.Length);
            }

            if (Minimum.LowercaseCharacters > 0)
            {
                builder.AppendFormat(MinimumElement.LowercasePattern, Minimum.LowercaseCharacters);
            }

            if (Minimum.UppercaseCharacters > 0)
            {
                builder.AppendFormat(MinimumElement.UppercasePattern, Minimum.UppercaseCharacters);
            }

            if (Minimum.NumericCharacters > 0)
            {
                builder.AppendFormat(MinimumElement.NumericPattern, Minimum.NumericCharacters);
            }

            if (Minimum.SymbolCharacters > 0)
            {
                builder.AppendFormat(MinimumElement.SymbolPattern, Minimum.SymbolCharacters);
            }

            // The lookaheads consume nothing, so this final part has to match the whole text.
            // Since "." stops at a newline, multi-line input fails.
            builder.Append(".*$");

            return builder.ToString();
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public string ToReadableString()
        {
            // Lists each active rule on its own line, joined with " and". Length 8 plus Numeric 1
            // gives "The password must contain", then " at least 8 characters and", then " a
            // minimum of 1 number character.".
            var builder = new StringBuilder();

            builder.AppendLine("The password must contain");
            // The header length marks where clauses start, so " and" is written only before the
            // second and later clauses.
            var header = builder.Length;
            if (Minimum.Length > 0)
            {
                builder.AppendFormat(" at least {0} characters", Minimum.Length);
            }

            if (Minimum.LowercaseCharacters > 0)
            {
                if (builder.Length > header)
                {
                    builder.Append(" and");
                    builder.AppendLine();
                }

                // The trailing "s" is dropped only for a count of exactly 1.
                builder.AppendFormat(" a minimum of {0} lowercase character{1}", Minimum.LowercaseCharacters, (Minimum.LowercaseCharacters == 1 ? "" : "s"));
            }

            if (Minimum.UppercaseCharacters > 0)
            {
                if (builder.Length > header)
                {
                    builder.Append(" and");
                    builder.AppendLine();
                }

                builder.AppendFormat(" a minimum of {0} uppercase character{1}", Minimum.UppercaseCharacters, (Minimum.UppercaseCharacters == 1 ? "" : "s"));
            }

            if (Minimum.NumericCharacters > 0)
            {
                if (builder.Length > header)
                {
                    builder.Append(" and");
                    builder.AppendLine();
                }

                builder.AppendFormat(" a minimum of {0} number character{1}", Minimum.NumericCharacters, (Minimum.NumericCharacters == 1 ? "" : "s"));
            }

            if (Minimum.SymbolCharacters > 0)
            {
                if (builder.Length > header)
                {
                    builder.Append(" and");
                    builder.AppendLine();
                }

                builder.AppendFormat(" a minimum of {0} special symbol character{1} (not a number or letter)", Minimum.SymbolCharacters, (Minimum.SymbolCharacters == 1 ? "" : "s"));
            }


            if (NonRepeatingCharacters)
            {
                if (builder.Length > header)
                {
                    // Unlike the other clauses, no line break follows " and", so the repeat rule
                    // continues the previous line.
                    builder.Append(" and");
                }

                builder.Append(" no characters are allowed to repeat");
            }

            // The header line is always present, so the period is always appended, even when no
            // rule is active.
            if (builder.Length > 0)
            {
                builder.Append(".");
            }

            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// Each count is a byte from 0 to 255, and 0 means no requirement for that class.
        /// </summary>
        [XmlRoot(ElementName = "minimum", Namespace = "")]
        [Serializable()]
        public class MinimumElement
        {
            // Patterns
            private const string ValidASCIIPattern = @"(?=(.*[^\x20-\x7E])+)";
            /// <summary>
            /// Doubled braces are escapes for string.Format, so with 8 this becomes "(?=^.{8,}$)".
            /// The constants are only usable after being formatted.
            /// </summary>
            public const string LengthPattern = @"(?=^.{{{0},}}$)";
            public const string LowercasePattern = @"(?=(.*[a-z]){{{0},}})";
            public const string UppercasePattern = @"(?=(.*[A-Z]){{{0},}})";
            public const string NumericPattern = @"(?=(.*[0-9]){{{0},}})";
            /// <summary>
            /// Counts every character that is not an ASCII letter or digit, including spaces and
            /// accented letters.
            /// </summary>
            public const string SymbolPattern = @"(?=(.*[^a-zA-Z0-9]){{{0},}})";

            #region "Properties"

            /// <summary>
            /// Gets or sets the length.
            /// </summary>
            /// <value>The length.</value>
            [XmlAttribute(AttributeName = "length")]
            public byte Length { get; set; }

            /// <summary>
            /// Gets or sets the numeric characters.
            /// </summary>
            /// <value>The numeric characters.</value>
            [XmlAttribute(AttributeName = "numericCharacters")]
            public byte NumericCharacters { get; set; }

            /// <summary>
            /// Gets or sets the lowercase characters.
            /// </summary>
            /// <value>The lowercase characters.</value>
            [XmlAttribute(AttributeName = "lowercaseCharacters")]
            public byte LowercaseCharacters { get; set; }

            /// <summary>
            /// Gets or sets the uppercase characters.
            /// </summary>
            /// <value>The uppercase characters.</value>
            [XmlAttribute(AttributeName = "uppercaseCharacters")]
            public byte UppercaseCharacters { get; set; }

            /// <summary>
            /// Gets or sets the symbol characters.
            /// </summary>
            /// <value>The symbol characters.</value>
            [XmlAttribute(AttributeName = "symbolCharacters")]
            public byte SymbolCharacters { get; set; }

            #endregion

            #region "Methods"

            public override string ToString()
            {
                var template = "Length: {0}, Numeric Characters: {1}, Lowercase Characters: {2}, Uppercase Characters: {3}, Symbol Characters: {4}";

                // Argument order here is Length, Numeric, Lowercase, Uppercase, Symbol.
                // ToPatternString uses a different order.
                return string.Format(template, Length, NumericCharacters, LowercaseCharacters, UppercaseCharacters, SymbolCharacters);
            }

            public string ToPatternString()
            {
                // Unlike ToRegularExpression, all five lookaheads are always emitted, without
                // anchors around the whole. A zero count becomes {0,}, which every input
                // satisfies.
                var template = "(?=^.{{{0},}}$)(?=(.*[a-z]){{{1},}})(?=(.*[A-Z]){{{2},}})(?=(.*[0-9]){{{3},}})(?=(.*[^a-zA-Z0-9]){{{4},}})";

                return string.Format(template, Length, LowercaseCharacters, UppercaseCharacters, NumericCharacters, SymbolCharacters);
            }
            #endregion
        }

        /// <summary>
        /// Holds a free-form pattern and its message. The rule renderers above never read this
        /// element.
        /// </summary>
        [XmlRoot(ElementName = "additionalPattern", Namespace = "")]
        [Serializable()]
        public class AdditionalPatternElement
        {
            #region "Properties"

            /// <summary>
            /// Gets or sets the pattern.
            /// </summary>
            /// <value>The pattern.</value>
            [XmlAttribute(AttributeName = "pattern")]
            public string Pattern { get; set; }

            /// <summary>
            /// Gets or sets the message.
            /// </summary>
            /// <value>The message.</value>
            [XmlAttribute(AttributeName = "message")]
            public string Message { get; set; }

            #endregion

            #region "Methods"

            public override string ToString()
            {
                // Returns Message as stored, which is null when the XML has no message attribute.
                return Message;
            }
            #endregion
        }
    }

    /// <summary>
    /// Reuse and change-wait settings, which are only stored and printed here. ReuseCount is
    /// limited to 0–255 by its byte type.
    /// </summary>
    [XmlRoot(ElementName = "storage", Namespace = "")]
    [Serializable()]
    public class StorageElement
    {
        #region "Properties"

        /// <summary>
        /// Gets or sets the reuse count.
        /// </summary>
        /// <value>The reuse count.</value>
        [XmlAttribute(AttributeName = "reuseCount")]
        public byte ReuseCount { get; set; }

        /// <summary>
        /// Gets or sets the change wait minutes.
        /// </summary>
        /// <value>The change wait minutes.</value>
        [XmlAttribute(AttributeName = "changeWaitMinutes")]
        public int ChangeWaitMinutes { get; set; }

        #endregion

        #region "Methods"

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendFormat("Reuse Count: {0}, Change Wait Minutes: {1} ", ReuseCount, ChangeWaitMinutes);

            return builder.ToString();
        }
        #endregion
    }
    #endregion
}

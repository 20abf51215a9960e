/*
 * Wraps a DateTimeOffset so that XmlSerializer can write and read it in the round-trip "o" format.
 * Implicit conversions both ways let it replace DateTimeOffset in serializable classes. Equality
 * and ordering delegate to DateTimeOffset, which compares instants and ignores offsets. Reading
 * text in any other format throws during deserialization.
 */
using System;
using System.Globalization;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Mivatix.Serialization.Xml;

/// <summary>
/// Represents a <see cref="DateTimeOffset" /> that can serialize/deserialize. 
/// This is required since <see cref="DateTimeOffset" /> does not implement <see cref="System.Xml.Serialization.IXmlSerializable" />.
/// </summary>
public struct SerializableDateTimeOffset : IXmlSerializable
{
    private DateTimeOffset _Value;

    // Constructors
    public SerializableDateTimeOffset(DateTimeOffset value)
    {
        _Value = value;
    }

    XmlSchema IXmlSerializable.GetSchema()
    {
        return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
    {
        var sValue = reader.ReadElementString();
        // Only exact round-trip text parses, and any other form throws FormatException. That fixed
        // pattern keeps the result independent of the current culture.
        _Value = DateTimeOffset.ParseExact(sValue, "o", null);
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
    {
        // The "o" form keeps the offset and full tick precision, so ReadXml restores an equal
        // value.
        writer.WriteString(_Value.ToString("o", CultureInfo.InvariantCulture));
    }

    #region "Object Method Overrides"

    /// <summary>
    /// Accepts both the wrapper and a raw DateTimeOffset. Comparison uses the instant, so
    /// 12:00+00:00 equals 13:00+01:00.
    /// </summary>
    public override bool Equals(object o)
    {
        if (o is SerializableDateTimeOffset)
        {
            var that = (SerializableDateTimeOffset)o;
            return _Value.Equals(that._Value);
        }
        else if (o is DateTimeOffset)
        {
            var that = (DateTimeOffset)o;
            return _Value.Equals(that);
        }
        else
        {
            return false;
        }
    }

    public override int GetHashCode()
    {
        // Delegates to the wrapped value so that values which are equal by Equals share a hash
        // code.
        return _Value.GetHashCode();
    }

    public override string ToString()
    {
        return _Value.ToString("o", CultureInfo.InvariantCulture);
    }

    public string ToString(string format)
    {
        return _Value.ToString(format, CultureInfo.InvariantCulture);
    }

    #endregion

    #region "Operator Overloads"

    public static implicit operator SerializableDateTimeOffset(DateTimeOffset value)
    {
        return new SerializableDateTimeOffset(value);
    }

    public static implicit operator DateTimeOffset(SerializableDateTimeOffset instance)
    {
        return instance._Value;
    }

    public static bool operator ==(SerializableDateTimeOffset a, SerializableDateTimeOffset b)
    {
        // Compares instants, matching Equals. The ordering operators below also ignore the offset.
        return a._Value == b._Value;
    }

    public static bool operator !=(SerializableDateTimeOffset a, SerializableDateTimeOffset b)
    {
        return a._Value != b._Value;
    }

    public static bool operator <(SerializableDateTimeOffset a, SerializableDateTimeOffset b)
    {
        return a._Value < b._Value;
    }

    public static bool operator >(SerializableDateTimeOffset a, SerializableDateTimeOffset b)
    {
        return a._Value > b._Value;
    }

    #endregion
}

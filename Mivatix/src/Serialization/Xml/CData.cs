/*
 * Wraps a string so that XmlSerializer writes it as a CDATA section and reads it back as plain
 * element text. Implicit conversions let it stand in for string in both directions, and a null
 * CData converts to an empty string.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Mivatix.Serialization.Xml;

/// <summary>
/// Represents a CDATA for an Xml element
/// </summary>
public sealed class CData : IXmlSerializable
{
    private string _Value;

    // Methods
    public CData()
        : this(string.Empty)
    { }

    public CData(string value)
    {
        _Value = value;
    }

    XmlSchema IXmlSerializable.GetSchema()
    {
        return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
    {
        // Reads the element's text content, so both CDATA and ordinary escaped text are accepted
        // on input.
        this._Value = reader.ReadElementString();
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
    {
        writer.WriteCData(_Value);
    }

    public override string ToString()
    {
        return _Value;
    }

    // Operators
    public static implicit operator CData(string value)
    {
        return new CData(value);
    }

    public static implicit operator string(CData cdata)
    {
        if (cdata == null)
        {
            // Null maps to an empty string, so callers converting an absent element never receive
            // null.
            return string.Empty;
        }

        return cdata._Value;
    }
}

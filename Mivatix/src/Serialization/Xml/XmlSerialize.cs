/*
 * Base class that lets a derived type serialize itself to an XML string with XmlSerializer and be
 * rebuilt from one. Serialize writes the runtime type into a StringBuilder with no XML
 * declaration. Deserialize reads the text through a default XmlReader as T. A blank input yields a
 * fresh new T() instead. Failures in either direction are rethrown as SerializationException, with
 * the type name and the original exception kept inside.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Mivatix.Serialization.Xml;

/// <summary>
/// Abstract class that can be used as a base class of a serializable class.
/// </summary>
/// <typeparam name="T">Type of the concrete class</typeparam>
[DataContract(Name = "XmlSerializeOf{0}")]
public abstract class XmlSerialize<T>
    where T : class, new()
{
    // Fields
    private static readonly Encoding _Encoding = new UTF8Encoding(false, true);

    // Constructors
    /// <summary>
    /// Class constructor
    /// </summary>
    protected XmlSerialize()
    {
        // Runs before the derived constructor body. XmlSerializer builds objects through the
        // parameterless constructor, so Initialize defaults survive for elements the XML omits.
        this.Initialize();
    }

    /// <summary>
    /// Classes deriving from this base class must implement this method.  
    /// This is where any initialization of properties can take place.
    /// </summary>
    protected abstract void Initialize();

    // Methods
    /// <summary>
    /// Serializes this instance into a Xml string.
    /// </summary>
    /// <returns>Xml Sting</returns>
    public string Serialize()
    {
        var type = GetType();
        try
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Encoding = _Encoding,
                OmitXmlDeclaration = true
            };

            using (var xwriter = XmlWriter.Create(sb, settings))
            {
                // Uses the runtime type rather than T, so the derived class's public members and
                // attributes shape the output.
                var serializer = new XmlSerializer(type);
                serializer.Serialize(xwriter, this);

                // Flushing before the writer is disposed makes sure all buffered output is in the
                // builder before it is read.
                xwriter.Flush();
                xwriter.Close();
            }

            return sb.ToString();
        }
        catch (Exception exception)
        {
            throw new SerializationException(string.Format("There was a problem serializing \"{0}\".",
                type.Name), exception);
        }
    }

    /// <summary>
    /// Deserializes (converts) the provided Xml string into an instance of the object.
    /// </summary>
    /// <param name="xmlContent">Xml content</param>
    /// <returns></returns>
    public static T Deserialize(string xmlContent)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            // Blank text is not an error: a new instance, with Initialize applied, is returned.
            return new T();
        }

        var type = typeof(T);
        try
        {
            object itemEntity = null;

            using (var sReader = new StringReader(xmlContent))
            {
                var settings = new XmlReaderSettings();

                using (var xReader = XmlReader.Create(sReader, settings))
                {
                    var serializer = new XmlSerializer(type);
                    // The root element must match the name XmlSerializer expects for T, otherwise
                    // an exception is thrown and then wrapped below.
                    itemEntity = serializer.Deserialize(xReader);

                    xReader.Close();
                }
            }

            return (T)itemEntity;
        }
        catch (Exception exception)
        {
            throw new SerializationException(string.Format(
                    "There was a problem deserializing into a(n) {0} object.", type.Name), exception);
        }
    }

    /// <summary>
    /// Gets a string listing of the property values
    /// </summary>
    /// <returns>Returns a list of the property names and their values</returns>
    public override string ToString()
    {
        var builder = new StringBuilder();

        foreach (var pinfo in GetType().GetProperties())
        {
            // Lists every public property through reflection, one per line. Null values print as
            // empty, and a throwing getter makes ToString throw.
            builder.AppendFormat("{0}: {1}{2}", pinfo.Name, pinfo.GetValue(this, null), Environment.NewLine);
        }

        return builder.ToString();
    }
}

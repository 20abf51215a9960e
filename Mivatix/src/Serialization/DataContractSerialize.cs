/*
 * Base class that lets a derived type serialize itself to an XML string with
 * DataContractSerializer and be rebuilt from one. Serialize writes the runtime type to a memory
 * stream and decodes the bytes as strict UTF-8. Deserialize encodes the text back into bytes and
 * reads it as T. A blank input yields a fresh new T() instead. Any failure in either direction is
 * rethrown as SerializationException, with the type name and the original exception kept inside.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Mivatix.Serialization
{
    /// <summary>
    /// Abstract class that can be used as a base class of a serializable class.
    /// </summary>
    /// <typeparam name="T">Type of the concrete class</typeparam>
    [DataContract(Name = "DataContractSerializeOf{0}")]
    public abstract class DataContractSerialize<T>
        where T : class, new()
    {
        /// <summary>
        /// No byte-order mark is written, and invalid bytes throw instead of being replaced. Either
        /// failure surfaces through the catch blocks as SerializationException.
        /// </summary>
        private static readonly Encoding _Encoding = new UTF8Encoding(false, true);

        /// <summary>
        /// Base class constructor
        /// </summary>
        protected DataContractSerialize()
        {
            // Runs before the derived constructor body, so Initialize sees field initializers but
            // not values set in that body. DataContractSerializer creates objects without running
            // constructors, so ReadObject results skip Initialize.
            Initialize();
        }

        /// <summary>
        /// Classes deriving from this base class must implement this method.  
        /// This is where any initialization of properties can take place.
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// Serializes this instance into a Xml string.
        /// </summary>
        /// <returns>Xml Sting</returns>
        public string Serialize()
        {
            // Uses the runtime type rather than T, so members declared on the derived class are
            // written.
            var type = GetType();
            try
            {
                byte[] serializedBytes = null;
                using (var stream = new MemoryStream())
                {
                    var serializer = new DataContractSerializer(type);
                    serializer.WriteObject(stream, this);

                    serializedBytes = stream.ToArray();
                }

                return _Encoding.GetString(serializedBytes);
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
                // Blank text is not an error: a new instance, with Initialize applied, is
                // returned.
                return new T();
            }

            var type = typeof(T);
            try
            {
                var container = _Encoding.GetBytes(xmlContent);

                object itemEntity = null;
                using (var stream = new MemoryStream(container))
                {
                    var serializer = new DataContractSerializer(type);
                    itemEntity = serializer.ReadObject(stream);
                }

                // ReadObject has already checked that the root matches T's contract, so this cast
                // reflects the requested type.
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

            foreach (var pinfo in this.GetType().GetProperties())
            {
                // Lists every public property through reflection, one per line. Null values print
                // as empty, and a throwing getter makes ToString throw.
                builder.AppendFormat("{0}: {1}{2}", pinfo.Name, pinfo.GetValue(this, null), Environment.NewLine);
            }

            return builder.ToString();
        }
    }
}

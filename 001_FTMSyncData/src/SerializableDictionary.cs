/*
 * A Dictionary that can round-trip through XmlSerializer. WriteXml emits each entry as an item
 * element holding a key element and a value element, each serialized with XmlSerializer for its
 * own type. ReadXml reads that same shape back and adds the entries. The caller's serializer
 * writes the enclosing element, which is named dictionary when this type is the root.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using System.Collections.Generic;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Class that implements a serializable dictionary
    /// </summary>
    /// <typeparam name="TKey">Type of dictionary key</typeparam>
    /// <typeparam name="TValue">Type of dictionary items</typeparam>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public SerializableDictionary() { }

        /// <summary>
        /// Other constructors
        /// </summary>
        public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary) { }
        public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
        public SerializableDictionary(int capacity) : base(capacity) { }
        public SerializableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer) { }
        public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) { }
        /// <summary>
        /// Supports binary deserialization through the base Dictionary's ISerializable constructor.
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }
        #endregion

        #region IXmlSerializable Members
        /// <summary>
        /// GetSchema
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // No schema is supplied, as the IXmlSerializable contract allows.
            return null;
        }

        /// <summary>
        /// Reads item values from an xml string
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // IsEmptyElement must be read before Read moves past the start tag. An empty wrapper
            // has no end tag, so the method returns without calling the final ReadEndElement.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a duplicate key, and any entries already in the dictionary are
                // kept.
                this.Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace between items, so the loop test sees either the next item or
                // the wrapper's end tag.
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag, leaving the reader just after this dictionary.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Write values to xml
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // With no entries nothing is written inside the wrapper, so XmlWriter closes it as an
            // empty element, which ReadXml handles through wasEmpty.
            if (0 == this.Count)
                return;

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // An empty prefix and namespace stop xsi and xsd declarations from being added to
            // every key and value element.
            ns.Add("", "");

            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey), "");
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue), "");

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                // XmlSerializer names the inner element after the type. For example, the string
                // key "a" with int value 1 gives
                // <item><key><string>a</string></key><value><int>1</int></value></item>.
                keySerializer.Serialize(writer, key, ns);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, this[key], ns);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}

/*
 * Lets XmlSerializer write and read a dictionary through IXmlSerializable. WriteXml writes each
 * entry as an Item element holding Key and Value children, each serialized by an XmlSerializer for
 * its own type. ReadXml walks the same shape back, adding entries until it meets the dictionary's
 * closing element. Both methods rely on the element names in the constants, so renaming one stops
 * XML written under the old names from being read.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Mirotix.Platform.Collections
{
    /// <summary>
    /// A dictionary that <see cref="XmlSerializer"/> can write and read: one Item element per
    /// entry, holding a Key and a Value element, each written by an XmlSerializer of its type.
    /// </summary>
    [XmlRoot("Dictionary")]
    public class XmlSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private const string ITEM = "Item";
        private const string KEY = "Key";
        private const string VALUE = "Value";

        /// <summary>
        /// Returning null is what IXmlSerializable expects when no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The emptiness flag must be read before ReadStartElement moves past the element. An
            // empty dictionary element has no end tag, so the method returns at once.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
                return;

            // MoveToContent skips whitespace and comments, so the loop test sees either the next
            // Item or the dictionary's end element.
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement(ITEM);
                reader.ReadStartElement(KEY);
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(VALUE);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this.Add(key, value);
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // Mapping an empty prefix to an empty namespace stops the serializers adding xmlns
            // declarations to every key and value.
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add("", "");

            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement(ITEM);
                writer.WriteStartElement(KEY);
                keySerializer.Serialize(writer, pair.Key, noNamespaces);
                writer.WriteEndElement();
                writer.WriteStartElement(VALUE);
                valueSerializer.Serialize(writer, pair.Value, noNamespaces);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}

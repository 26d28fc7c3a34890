/*
 * Holds a dictionary that is written to XML as a series of item elements, each with a key element
 * and a value element. An XmlSerializer is built for each of the key and value types, and ReadXml
 * reads the same layout back, adding each pair in turn.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;


namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// A serializable dictionary used to read or write versions of data structures.
    /// See https://stackoverflow.com/questions/2014038/need-to-setup-an-object-as-a-dictionary-within-a-dictionary?rq=1 
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Emptiness must be read before Read moves past the start tag, because an empty
            // element like <dictionary/> has no end tag for the loop or the final ReadEndElement
            // to consume.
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

                // Add throws on a repeated key, so XML with duplicate keys fails the whole read.
                this.Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace between items, so the NodeType test sees either the next item
                // or the closing tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // No wrapping element is written here; the enclosing serializer writes it, and ReadXml
            // consumes its start and end tags.
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}

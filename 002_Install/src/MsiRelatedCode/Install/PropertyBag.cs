/*
 * Persists a string-to-string dictionary as XML in a file. The constructor loads it, Save rewrites
 * the whole file, and Dispose saves and then clears it; InstallHelper stores INSTALLDIR this way.
 * On disk an Items element holds item elements, each with key and value elements wrapping
 * XmlSerializer output for the key and the value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.IO;

namespace Garbenia.Install
{
    [XmlRoot("Dictionary")]
    public class SerializableDictionary<TKey, TValue>
                    : Dictionary<TKey, TValue>, IXmlSerializable, IDisposable
    {
        private string _file = string.Empty;
        /// <summary>
        /// Any load failure, including a missing file, malformed XML or a duplicate key, is
        /// swallowed and followed by Save. Save creates or overwrites the file with whatever
        /// entries were read before the failure.
        /// </summary>
        public SerializableDictionary(string xmlFile)
            : base()

        {
            XmlReader r = null;
            StreamReader s = null;
            try
            {
                _file = xmlFile;
                s = new StreamReader(_file);
                r = XmlReader.Create(s);
                ReadXml(r);
                r.Close();
                s.Close();
            }
            catch
            {
                //close any streams open
                if(r != null)
                    r.Close();

                if (s != null)
                    s.Close();


                Save();    
            }

        }

        /// <summary>
        /// Overwrites the file from scratch. Any write error is swallowed after closing what is
        /// open, so a failed save gives the caller no signal.
        /// </summary>
        public void Save()
        {
            XmlWriter w = null;
            StreamWriter stream = null;
            try
            {
                stream = new StreamWriter(_file);
                w = XmlWriter.Create(stream);
                WriteXml(w);
                w.Close();
                w = null;

                stream.Close();
                stream = null;
            }
            catch
            {
                try
                {
                    if (stream != null)
                        stream.Close();

                    if (w != null)
                        w.Close();

                }
                catch { }
            }
        }

        public void Close()
        {
            Save();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the layout WriteXml produces; an empty starting element means no entries.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            reader.ReadStartElement("Items");
            // Stops at the closing Items element or at end of file, whichever comes first.
            while (reader.Name != "Items" && reader.ReadState != ReadState.EndOfFile)
            {
               reader.ReadStartElement("item");

               reader.ReadStartElement("key");
               TKey key = (TKey)keySerializer.Deserialize(reader);
               reader.ReadEndElement();

               reader.ReadStartElement("value");
               TValue value = (TValue)valueSerializer.Deserialize(reader);
               reader.ReadEndElement();

               // Add throws on a duplicate key, and the constructor's catch turns that into a save
               // of the entries read so far.
               this.Add(key, value);
               reader.ReadEndElement();
               reader.MoveToContent();
            }
        }

        /// <summary>
        /// Writes only the Items element, without the Dictionary root named by the attribute,
        /// because Save calls this directly rather than through XmlSerializer. Errors are printed
        /// to the console and swallowed, which can leave a partial document.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            try
            {
                writer.WriteStartElement("Items");
                foreach (TKey key in this.Keys)
                {
                    writer.WriteStartElement("item");

                    writer.WriteStartElement("key");
                    keySerializer.Serialize(writer, key);
                    writer.WriteEndElement();


                    writer.WriteStartElement("value");
                    valueSerializer.Serialize(writer, this[key]);
                    writer.WriteEndElement();

                    writer.WriteEndElement();

                    writer.Flush();
                }
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The file keeps the entries; the in-memory dictionary is empty afterwards.
        /// </summary>
        public void Dispose()
        {
            Save();
            Clear();
        }
    }

    /// <summary>
    /// String-keyed, string-valued bag tied to one file for its lifetime.
    /// </summary>
    public class PropertyBag : SerializableDictionary<string, string>
    {
        public PropertyBag(string propfile)
            : base(propfile)
        { }
    }
}

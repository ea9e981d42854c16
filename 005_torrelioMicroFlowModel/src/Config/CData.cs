/*
 * Wraps a string so XmlSerializer writes it as a CDATA section and reads it back as the element's
 * text. MicroFlowComponent and MicroFlowMessageReturn use it for their payloads.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Config
{    
    public class CData : IXmlSerializable, IDisposable
    {
        private string _text;

        public CData()
        {
            _text = string.Empty;
        }

        public CData(string text)
        {
            _text = text;
        }

        public override string ToString()
        {
            return _text;
        }

        public XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(XmlReader reader)
        {
            ReadXmlString(reader);
        }

        private void ReadXmlString(XmlReader reader)
        {            
            // ReadElementString returns the text inside the element, CDATA content included, and
            // moves the reader past its end tag.
            string text = reader.ReadElementString();

            _text = text;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteCData(_text);
        }

        public void Dispose()
        {
            _text = null;
        }
    }
}

/*
 * Serves as the base for XML messages, where each subclass supplies its XmlSerializer and a
 * compiled schema. GenerateXML serializes the message into a caller's writer, and Transmit builds
 * such a writer over a stream.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace QvQVXConnector {
  public abstract class QvxMessage {
    public void Transmit(Stream output) {
      if(output == null)
        throw new ArgumentNullException("output");
      if(!output.CanWrite)
        throw new ArgumentException("Cannot transmit message; stream is read-only.");
      // With CloseOutput false, disposing the writer flushes the XML into output but leaves the
      // stream open.
      XmlWriter messageWriter = XmlWriter.Create(output, new XmlWriterSettings() { CloseOutput = false, Indent = false });
      try {
        GenerateXML(messageWriter);
      } finally {
        if(messageWriter != null)
          messageWriter.Dispose();
      }
    }

    public void GenerateXML(XmlWriter target) {
      if(target == null)
        throw new ArgumentNullException("target");
      Serializer.Serialize(target, this);
    }

    internal abstract XmlSerializer Serializer { get; }
    internal abstract XmlSchemaSet Schema { get; }    
  }
}

/*
 * Loads the embedded QvxTableHeader.xsd resource once, before the type is first used, and compiles
 * it into TableHeaderSchema.
 */
using System.Reflection;
using System.Xml.Schema;

namespace QvQVXConnector {
  public sealed partial class QvxTableHeader {
    static QvxTableHeader() {
      Assembly assembly = Assembly.GetExecutingAssembly();

      var schema = XmlSchema.Read(assembly.
        GetManifestResourceStream("brivaTro.QlikViewQVXFiles.QvxTableHeader.xsd"),
        null);

      TableHeaderSchema = new XmlSchemaSet();
      TableHeaderSchema.Add(schema);
      TableHeaderSchema.Compile();
    }
  }
}

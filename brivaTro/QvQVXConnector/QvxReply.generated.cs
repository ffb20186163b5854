using System;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace QvQVXConnector {
  /// <remarks/>
  [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
  [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
  public sealed partial class QvxReply : QvxMessage {

    private QvxResult resultField;

    private string[] outputValuesField;

    private string errorMessageField;

    internal static System.Xml.Schema.XmlSchemaSet ReplySchema;
    private static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(QvxReply));

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public QvxResult Result {
      get {
        return this.resultField;
      }
      set {
        this.resultField = value;
      }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    [System.Xml.Serialization.XmlArrayItemAttribute("String", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
    public string[] OutputValues {
      get {
        return this.outputValuesField;
      }
      set {
        this.outputValuesField = value;
      }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ErrorMessage {
      get {
        return this.errorMessageField;
      }
      set {
        this.errorMessageField = value;
      }
    }

    static QvxReply() {
      Assembly assembly = Assembly.GetExecutingAssembly();

      var schema1 = XmlSchema.Read(assembly.
     GetManifestResourceStream("brivaTro.QlikViewQVXFiles.QvxReply.xsd"),
     null);
      ReplySchema = new XmlSchemaSet();
      ReplySchema.Add(schema1);
      ReplySchema.Compile();
    }

    internal override XmlSerializer Serializer {
      get {
        return serializer;
      }
    }

    internal override System.Xml.Schema.XmlSchemaSet Schema {
      get {
        return ReplySchema;
      }
    }

    public static QvxReply Parse(System.Xml.XmlReader data) {
      return (QvxReply)serializer.Deserialize(data);
    }

    public static QvxReply Parse(System.Xml.XmlNode data) {
      return Parse(new System.Xml.XmlNodeReader(data));
    }
  }
}

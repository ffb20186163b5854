namespace QvQVXConnector {
/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
public sealed partial class QvxTableHeader : QvxMessage {
    
    private string majorVersionField;
    
    private string minorVersionField;
    
    private System.DateTime createUtcTimeField;
    
    private bool createUtcTimeFieldSpecified;
    
    private string tableNameField;
    
    private bool usesSeparatorByteField;
    
    private bool usesSeparatorByteFieldSpecified;
    
    private string blockSizeField;
    
    private QvxTableHeaderQvxFieldHeader[] fieldsField;
    
    internal static System.Xml.Schema.XmlSchemaSet TableHeaderSchema;
    private static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(QvxTableHeader));

    internal override System.Xml.Serialization.XmlSerializer Serializer{
      get{
        return serializer;
      }
    }
     internal override System.Xml.Schema.XmlSchemaSet Schema{
       get {
         return TableHeaderSchema;
       }
     }

    public static QvxTableHeader Parse(System.Xml.XmlReader data) {
      return (QvxTableHeader)serializer.Deserialize(data);    
    }

    public static QvxTableHeader Parse(System.Xml.XmlNode data) {
      return Parse(new System.Xml.XmlNodeReader(data));
    }

    public void WriteHeader(System.IO.Stream target) {
      if(target == null)
        throw new System.ArgumentNullException("target");
      if(!target.CanWrite)
        throw new System.ArgumentException("Target stream is not writable.");
      var xwriter = System.Xml.XmlWriter.Create(target,
              new System.Xml.XmlWriterSettings() {
                CloseOutput = false,
                Encoding = System.Text.UTF8Encoding.UTF8,
                Indent = false
      });
      try {
        GenerateXML(xwriter);
      } finally {
        if(xwriter != null)
          xwriter.Dispose();
      }
      target.WriteByte(0);
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
    public string MajorVersion {
      get {
        return this.majorVersionField;
      }
      set {
        this.majorVersionField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
    public string MinorVersion {
      get {
        return this.minorVersionField;
      }
      set {
        this.minorVersionField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public System.DateTime CreateUtcTime {
      get {
        return this.createUtcTimeField;
      }
      set {
        this.createUtcTimeField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool CreateUtcTimeSpecified {
      get {
        return this.createUtcTimeFieldSpecified;
      }
      set {
        this.createUtcTimeFieldSpecified = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string TableName {
      get {
        return this.tableNameField;
      }
      set {
        this.tableNameField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public bool UsesSeparatorByte {
      get {
        return this.usesSeparatorByteField;
      }
      set {
        this.usesSeparatorByteField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool UsesSeparatorByteSpecified {
      get {
        return this.usesSeparatorByteFieldSpecified;
      }
      set {
        this.usesSeparatorByteFieldSpecified = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
    public string BlockSize {
      get {
        return this.blockSizeField;
      }
      set {
        this.blockSizeField = value;
      }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlArrayAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    [System.Xml.Serialization.XmlArrayItemAttribute("QvxFieldHeader", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
    public QvxTableHeaderQvxFieldHeader[] Fields {
      get {
        return this.fieldsField;
      }
      set {
        this.fieldsField = value;
      }
    }
}
}

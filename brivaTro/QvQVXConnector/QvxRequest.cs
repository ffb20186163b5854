namespace QvQVXConnector
{
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Reflection;
    using System.Xml;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class QvxConnectOptions {
        private string providerField;

        private string loginTimeoutSecField;

        private string connectTimeoutSecField;

        private bool autoCommitField;

        private bool readOnlyField;

        private bool allowPromptField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Provider {
            get {
                return this.providerField;
            }
            set {
                this.providerField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
        public string LoginTimeoutSec {
            get {
                return this.loginTimeoutSecField;
            }
            set {
                this.loginTimeoutSecField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
        public string ConnectTimeoutSec {
            get {
                return this.connectTimeoutSecField;
            }
            set {
                this.connectTimeoutSecField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool AutoCommit {
            get {
                return this.autoCommitField;
            }
            set {
                this.autoCommitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool ReadOnly {
            get {
                return this.readOnlyField;
            }
            set {
                this.readOnlyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool AllowPrompt {
            get {
                return this.allowPromptField;
            }
            set {
                this.allowPromptField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public sealed class QvxRequest : QvxMessage {
        private QvxCommand commandField;

        private string[] parametersField;

        private QvxConnectOptions optionsField;

        internal static System.Xml.Schema.XmlSchemaSet RequestSchema;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public QvxCommand Command {
            get {
                return this.commandField;
            }
            set {
                this.commandField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("String", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
        public string[] Parameters {
            get {
                return this.parametersField;
            }
            set {
                this.parametersField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public QvxConnectOptions Options {
            get {
                return this.optionsField;
            }
            set {
                this.optionsField = value;
            }
        }
        private static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(QvxRequest));
        internal override System.Xml.Serialization.XmlSerializer Serializer { get { return serializer; } }

        static QvxRequest() {
            var assem = System.Reflection.Assembly.GetExecutingAssembly();
            XmlSchema schema = XmlSchema.Read(assem.GetManifestResourceStream("brivaTro.QlikViewQVXFiles.QvxRequest.xsd"), null);
            RequestSchema = new XmlSchemaSet();
            RequestSchema.Add(schema);
            RequestSchema.Compile();
        }
        internal override System.Xml.Schema.XmlSchemaSet Schema { get { return RequestSchema; } }

        public static QvxRequest Parse(XmlReader data) {
            return (QvxRequest)serializer.Deserialize(data);
        }

        public static QvxRequest Parse(XmlNode data) {
            return Parse(new XmlNodeReader(data));
        }
    }
}

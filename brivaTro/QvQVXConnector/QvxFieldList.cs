using System;
using System.Collections.Generic;

namespace QvQVXConnector {
    using System.Xml.Serialization;


    internal class QvxFieldList
    {
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class QvxTableHeaderQvxFieldHeader {
        
        private string fieldNameField;
        
        private QvxFieldType typeField;
        
        private QvxFieldExtent extentField;
        
        private QvxNullRepresentation nullRepresentationField;
        
        private bool bigEndianField;
        
        private bool bigEndianFieldSpecified;
        
        private string codePageField;
        
        private string byteWidthField;
        
        private string fixPointDecimalsField;
        
        private FieldAttributes fieldFormatField;

        private enum FieldType
        {
            DateTime,
            Double,
            History,
            Html,
            Integer,
            PlainText,
            String,
            TreePath
        }

        static Dictionary<FieldType, QvxFieldType> typeConverter = new Dictionary<FieldType, QvxFieldType>();
        static Dictionary<QvxFieldType, QvxFieldExtent> extentConverter = new Dictionary<QvxFieldType, QvxFieldExtent>();
        static Dictionary<FieldType, FieldAttrType> fieldInterpretationConverter = new Dictionary<FieldType, FieldAttrType>();
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string FieldName {
            get {
                return this.fieldNameField;
            }
            set {
                this.fieldNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public QvxFieldType Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public QvxFieldExtent Extent {
            get {
                return this.extentField;
            }
            set {
                this.extentField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public QvxNullRepresentation NullRepresentation {
            get {
                return this.nullRepresentationField;
            }
            set {
                this.nullRepresentationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool BigEndian {
            get {
                return this.bigEndianField;
            }
            set {
                this.bigEndianField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool BigEndianSpecified {
            get {
                return this.bigEndianFieldSpecified;
            }
            set {
                this.bigEndianFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
        public string CodePage {
            get {
                return this.codePageField;
            }
            set {
                this.codePageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
        public string ByteWidth {
            get {
                return this.byteWidthField;
            }
            set {
                this.byteWidthField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="integer")]
        public string FixPointDecimals {
            get {
                return this.fixPointDecimalsField;
            }
            set {
                this.fixPointDecimalsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public FieldAttributes FieldFormat {
            get {
                return this.fieldFormatField;
            }
            set {
                this.fieldFormatField = value;
            }
        }

        static QvxTableHeaderQvxFieldHeader()
        {
            typeConverter.Add(FieldType.DateTime,   QvxFieldType.QVX_TEXT);
            typeConverter.Add(FieldType.Double,     QvxFieldType.QVX_IEEE_REAL);
            typeConverter.Add(FieldType.History,    QvxFieldType.QVX_TEXT);
            typeConverter.Add(FieldType.Html,       QvxFieldType.QVX_TEXT);
            typeConverter.Add(FieldType.Integer,    QvxFieldType.QVX_SIGNED_INTEGER);
            typeConverter.Add(FieldType.PlainText,  QvxFieldType.QVX_TEXT);
            typeConverter.Add(FieldType.String,     QvxFieldType.QVX_TEXT);
            typeConverter.Add(FieldType.TreePath,   QvxFieldType.QVX_TEXT);

            extentConverter.Add(QvxFieldType.QVX_IEEE_REAL,  QvxFieldExtent.QVX_FIX);
            extentConverter.Add(QvxFieldType.QVX_SIGNED_INTEGER,    QvxFieldExtent.QVX_FIX);
            extentConverter.Add(QvxFieldType.QVX_TEXT,               QvxFieldExtent.QVX_COUNTED);
            extentConverter.Add(QvxFieldType.QVX_UNSIGNED_INTEGER,   QvxFieldExtent.QVX_FIX);

            fieldInterpretationConverter.Add(FieldType.DateTime, FieldAttrType.DATE);
            fieldInterpretationConverter.Add(FieldType.Double, FieldAttrType.REAL);
            fieldInterpretationConverter.Add(FieldType.History, FieldAttrType.ASCII);
            fieldInterpretationConverter.Add(FieldType.Html, FieldAttrType.UNKNOWN);
            fieldInterpretationConverter.Add(FieldType.Integer, FieldAttrType.INTEGER);
            fieldInterpretationConverter.Add(FieldType.PlainText, FieldAttrType.ASCII);
            fieldInterpretationConverter.Add(FieldType.String, FieldAttrType.ASCII);
            fieldInterpretationConverter.Add(FieldType.TreePath, FieldAttrType.ASCII);
        }

        public static explicit operator QvxTableHeaderQvxFieldHeader(string fieldDefinition)
        {
            QvxTableHeaderQvxFieldHeader retVal = new QvxTableHeaderQvxFieldHeader();

            return retVal;
        }

        public static QvxTableHeaderQvxFieldHeader ConvertFieldDefinition(string fieldDefinition)
        {
            return (QvxTableHeaderQvxFieldHeader)fieldDefinition;
        }
    }
}

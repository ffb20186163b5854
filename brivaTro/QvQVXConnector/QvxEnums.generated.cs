namespace QvQVXConnector {
    using System.Xml.Serialization;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum QvxCommand {
        
        /// <remarks/>
        QVX_CONNECT,
        
        /// <remarks/>
        QVX_EXECUTE,
        
        /// <remarks/>
        QVX_EDIT_CONNECT,
        
        /// <remarks/>
        QVX_EDIT_SELECT,
        
        /// <remarks/>
        QVX_GENERIC_COMMAND,
        
        /// <remarks/>
        QVX_DISCONNECT,
        
        /// <remarks/>
        QVX_TERMINATE,
        
        /// <remarks/>
        QVX_PROGRESS,
        
        /// <remarks/>
        QVX_GETCURRENTERROR,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum QvxResult {
        
        /// <remarks/>
        QVX_OK,
        
        /// <remarks/>
        QVX_UNSUPPORTED_COMMAND,
        
        /// <remarks/>
        QVX_SYNTAX_ERROR,
        
        /// <remarks/>
        QVX_CONNECT_ERROR,
        
        /// <remarks/>
        QVX_TABLE_NOT_FOUND,
        
        /// <remarks/>
        QVX_UNEXPECTED_END_OF_DATA,
        
        /// <remarks/>
        QVX_UNKNOWN_ERROR,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum QvxFieldType {
        
        /// <remarks/>
        QVX_SIGNED_INTEGER,
        
        /// <remarks/>
        QVX_UNSIGNED_INTEGER,
        
        /// <remarks/>
        QVX_IEEE_REAL,
        
        /// <remarks/>
        QVX_PACKED_BCD,
        
        /// <remarks/>
        QVX_BLOB,
        
        /// <remarks/>
        QVX_TEXT,
        
        /// <remarks/>
        QVX_QV_DUAL,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum QvxFieldExtent {
        
        /// <remarks/>
        QVX_FIX,
        
        /// <remarks/>
        QVX_COUNTED,
        
        /// <remarks/>
        QVX_ZERO_TERMINATED,
        
        /// <remarks/>
        QVX_QV_SPECIAL,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum QvxNullRepresentation {
        
        /// <remarks/>
        QVX_NULL_NEVER,
        
        /// <remarks/>
        QVX_NULL_ZERO_LENGTH,
        
        /// <remarks/>
        QVX_NULL_FLAG_WITH_UNDEFINED_DATA,
        
        /// <remarks/>
        QVX_NULL_FLAG_SUPPRESS_DATA,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="")]
    public enum FieldAttrType {
        
        /// <remarks/>
        UNKNOWN,
        
        /// <remarks/>
        ASCII,
        
        /// <remarks/>
        INTEGER,
        
        /// <remarks/>
        REAL,
        
        /// <remarks/>
        FIX,
        
        /// <remarks/>
        MONEY,
        
        /// <remarks/>
        DATE,
        
        /// <remarks/>
        TIME,
        
        /// <remarks/>
        TIMESTAMP,
        
        /// <remarks/>
        INTERVAL,
    }
}

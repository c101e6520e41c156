/*
 * Data classes that XmlSerializer maps to and from the XML bodies of an enterprise web service for
 * logon, product keys and registration. Logon_Result and AddProductKey_Result each wrap a
 * Connection_Result status with ProductKeyInfo data, while the other classes carry only plain
 * values.
 */
namespace PostInstallation.CalvaNo
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// XmlSerializer writes each public field as an element named after the field, in this
    /// namespace, so renaming a field or changing the namespace changes the XML that is sent or
    /// accepted.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class Logon_Result {
    
        public Connection_Result Connection;
    
        /// <summary>
        /// With IsNullable false, a null entry in Keys is left out instead of being written as a
        /// nil element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ProductKeyInfo[] Keys;
    
        public string CustomerId;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class Connection_Result {
    
        public string Verification;

        /// <summary>
        /// When the ReturnCode element is absent, deserialization leaves it at 0.
        /// </summary>
        public int ReturnCode;

        public string ReturnMessage;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class AddProductKey_Result {
    
        public Connection_Result Connection;
    
        public ProductKeyInfo Key;

        /// <summary>
        /// XML names are case-sensitive, so CustomerID and Logon_Result's CustomerId are different
        /// elements.
        /// </summary>
        public string CustomerID;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class ProductKeyInfo {
        
        public string Key;
        
        public string Verification;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class ConnectionDetails {
    
        public string Email;
    
        public string Identity;
    
        public string MachineIdentity;
    
        public int Clients;
    
        public string FilterGuids;
    
        /// <summary>
        /// Since the field name is the element name, this spelling must stay as it is.
        /// </summary>
        public string Verificaition;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class Registration_Product {
    
        public string ProductName;
    
        public string ProductVersion;
    
        public string ModuleMailServer;
    
        public string ModuleMailServerVersion;

        public string ModuleUserDirectory;

        public string ModuleUserDirectoryVersion;
    
        public string ModuleFilterGuids;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class Registration_Installation {
    
        public string Identity;
    
        public string MachineIdentity;
    
        public string WindowsOS;
    
        public string WindowsVersion;
    
        public string MailServer;
    
        public string MailServerVersion;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/enterprise")]
    public  class Registration {
    
        public string Company;
    
        public string Contact;

        public string Email;
    }
}

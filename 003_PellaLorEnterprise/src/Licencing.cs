/*
 * Points the proxy at the configured licence server when it is created, then has AddProductKey
 * send the connection details and key as one SOAP request and cast the reply.
 */
namespace PellaLor.Enterprise.Licensing {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using PostInstallation.CalvaNo;
    
    
    /// <summary>
    /// SOAP client proxy for the licence service at Configuration.LicenseServer; AddProductKey
    /// sends the installation's details with the key and returns the service's answer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="LicencingSoap", Namespace="http://services.example/enterprise")]
    public class Licencing : System.Web.Services.Protocols.SoapHttpClientProtocol {
        public Licencing() {
            // The address is copied once here, so a later change to Configuration.LicenseServer
            // only affects proxies created after it.
            this.Url = Configuration.LicenseServer;
        }
        
        /// <summary>
        /// Wrapped with Literal puts connection and productKey as child elements of one
        /// AddProductKey element in the request body.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.example/enterprise/AddProductKey", RequestNamespace="http://services.example/enterprise", ResponseNamespace="http://services.example/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public AddProductKey_Result AddProductKey(ConnectionDetails connection, string productKey) {
            // Invoke finds this method by the name given, so that name must match the method's
            // own; the array order must match its parameters.
            object[] results = this.Invoke("AddProductKey", new object[] {
                        connection,
                        productKey});
            return ((AddProductKey_Result)(results[0]));
        }
    }
}

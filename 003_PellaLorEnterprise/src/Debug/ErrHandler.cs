/*
 * SOAP client proxy for a remote PublishException operation that takes an XML node describing an
 * exception. It offers a blocking call and a Begin/End asynchronous pair, all built on the Invoke
 * methods of SoapHttpClientProtocol.
 */
namespace PellaLor.Enterprise.Debug {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ErrHandlerSoap", Namespace="http://www.pellalor.com/enterprise/debug/")]
    public class ErrHandler : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Sets the default endpoint; callers can target another one by assigning Url afterwards.
        /// </summary>
        public ErrHandler() {
            this.Url = "http://errhandler.example/enterprise/debug/errhandler.asmx";
        }
        
        /// <summary>
        /// Blocks until the service replies; the operation returns nothing, so the result array is
        /// ignored, and a SOAP fault surfaces as an exception.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/debug/PublishException", RequestNamespace="http://www.pellalor.com/enterprise/debug/", ResponseNamespace="http://www.pellalor.com/enterprise/debug/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void PublishException(System.Xml.XmlNode exception) {
            object[] results = this.Invoke("PublishException", new object[] {
                        exception});
            return;
        }
        
        /// <summary>
        /// Starts the call without blocking; pass the returned IAsyncResult to EndPublishException
        /// to finish the call and observe any error.
        /// </summary>
        public System.IAsyncResult BeginPublishException(System.Xml.XmlNode exception, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PublishException", new object[] {
                        exception}, callback, asyncState);
        }
        
        public void EndPublishException(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
    }
}

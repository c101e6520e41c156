// Replaces the licence server (the SOAP service at Installation\Connect that the engine's
// AddProductKey calls): it refuses every key, answering with the CalvaNo result types.
// Usage: LicenceServer.exe http://127.0.0.1:<port>/
using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using PostInstallation.CalvaNo;

class LicenceServer
{
	const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	const string Ns = "http://services.example/enterprise";

	static void Main(string[] args)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		XmlSerializer serializer = new XmlSerializer(typeof(AddProductKey_Result), new XmlRootAttribute("AddProductKeyResult") { Namespace = Ns });
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			string key = request.SelectSingleNode("//*[local-name()='productKey']").InnerText;

			AddProductKey_Result result = new AddProductKey_Result();
			result.Connection = new Connection_Result();
			result.Connection.ReturnCode = 1;
			result.Connection.ReturnMessage = "Product key " + key + " was refused: this licence server grants no keys.";

			context.Response.ContentType = "text/xml; charset=utf-8";
			using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream))
			{
				writer.WriteStartElement("soap", "Envelope", Soap);
				writer.WriteStartElement("soap", "Body", Soap);
				writer.WriteStartElement("AddProductKeyResponse", Ns);
				serializer.Serialize(writer, result);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			context.Response.Close();
		}
	}
}

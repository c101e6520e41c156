// Replaces the error-report service that ExceptionManager's ErrHandler posts to (SOAP
// PublishException at ExceptionHandling\WebUrl): it stores each report it receives, the
// ExceptionInformation document, as one .xml file in the given folder.
// Usage: ErrorReportServer.exe http://127.0.0.1:<port>/ <folder>
using System;
using System.IO;
using System.Net;
using System.Xml;

class ErrorReportServer
{
	const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	const string Ns = "http://www.pellalor.com/enterprise/debug/";

	static void Main(string[] args)
	{
		Directory.CreateDirectory(args[1]);
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlNode report = request.SelectSingleNode("//*[local-name()='exception']");
			File.WriteAllText(Path.Combine(args[1], DateTime.Now.ToString("yyyyMMdd-HHmmss-fff-") + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml"), report.InnerXml);

			context.Response.ContentType = "text/xml; charset=utf-8";
			using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream))
			{
				writer.WriteStartElement("soap", "Envelope", Soap);
				writer.WriteStartElement("soap", "Body", Soap);
				writer.WriteElementString("PublishExceptionResponse", Ns, "");
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			context.Response.Close();
		}
	}
}

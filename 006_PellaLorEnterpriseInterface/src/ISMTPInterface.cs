namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for ISMTPInterface.
	/// </summary>
	public interface ISMTPInterface
	{
		/*	This interface exposes the ISMTPInterface.  This interface allows the PellaLor
		 *  core to receive messages from a plugable SMTP interface.  This plugable SMTP
		 *  interface will interact with SMTP servers through the ISMTPInterface interface.
		 *  These SMTP interfaces have to interact with both Microsoft and Communigate 
		 *  SMTP servers
		 */
		SMTPAction ProcessMessage(string sender,
								  string[] to,
								  string[] cc,
								  string[] bcc,
								  string message);

		/// <summary>
		/// Used when ProcessMessage returns REWRITE_RECIEPENTS.
		/// </summary>
		string[] ReWriteReceipents(string[] receipents);
	}
}

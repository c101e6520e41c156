/*
 * Declares operations that process a message, a timer or a client message, each identified by a
 * URI.
 */
namespace PellaLor.Enterprise.MailServer
{
	public interface IExchangeServer
	{
		void ProcessMessage(string messageUri);
		void ProcessTimer(string timerUri);
		void ProcessClientMessage(string messageUri, int flags);
	}
}

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for PreProcessingFilter.
	/// </summary>
	public interface IPreProcessingFilter : IMessageFilter 
	{
		/// <summary>
		/// Receives the raw message string before any IMailMessage is built.
		/// </summary>
		MESSAGE_FILTER_RESULT PreProcessMessage(string message); 
	}
}

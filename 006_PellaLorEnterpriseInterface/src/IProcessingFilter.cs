  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IProcessingFilter.
	/// </summary>
	public interface IProcessingFilter : IMessageFilter 
	{
		/// <summary>
		/// ref lets the filter swap the message instance seen by the caller.
		/// </summary>
		MESSAGE_FILTER_RESULT PostProcessMessage(ref IMailMessage message);
	}
}

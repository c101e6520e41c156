using System.Collections.Specialized;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IMessage.
	/// </summary>
	public interface IMessage
	{
		string SenderEmail
		{
			get;
		}
		string[] To
		{
			get;
		}
		string[] CC
		{
			get;
		}
		string[] BCC
		{
			get;
		}
		string OriginalMessage
		{
			get;
		}
		StringCollection Headers
		{
			get;
		}
		/// <summary>
		/// Get the owner which has been added by the user directory module.
		/// This attribute will not be filled before the message has been processed
		/// by the user directory module.
		/// </summary>
		IUser Owner
		{
			get;
			set;
		}

		/// <summary>
		/// Lets the owner be looked up through IUserDirectoryModule.GetUserFromUniqueID.
		/// </summary>
		string OwnerUniqueID
		{
			get;
		}
		/// <summary>
		/// Indicates whether the message has been preprocessed whith a preprocessing filter.
		/// Where the messages filtered by a postprocessing filter shoud only accept messages which have been preprocessed
		/// </summary>
		bool HasBeenPreProcessed
		{
			get;
		}
		/// <summary>
		/// Read and written across processing stages; UNSPECIFIED (0) means no stage has decided
		/// yet.
		/// </summary>
		MESSAGE_FILTER_RESULT ProcessingResult
		{
			get;
			set;
		}
	}
}

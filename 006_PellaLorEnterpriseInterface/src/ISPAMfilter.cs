using System;
using System.Data;
using System.Collections.Specialized;


  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for SPAMfilter.
	/// </summary>
	public interface ISPAMfilter : IDisposable, IModule
	{
		/*	This interface defines the properties PellaLor Engine exposes to
		 *  plugable spam filters.
		 */


		FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties);


		/// <summary>
		/// When SaveProperties is set to true, the updated filterProperties should be persisted
		/// through the mail server module.
		/// </summary>
		void ProcessClientMessages(string message, ref IMailMessage messageData, ref StringDictionary filterProperties, out bool SaveProperties);


		/// <summary>
		/// The name of the filter's admin UI; an empty string means none.
		/// </summary>
		string FilterAdmin { get;}


		DataSet GetFilterSettings();


		void SetFilterSettings(DataSet newSettings);


		DataSet GetFilterStatistics();
	}
}

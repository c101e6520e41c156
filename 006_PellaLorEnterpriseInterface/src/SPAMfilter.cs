using System;
using System.Data;
using System.Collections.Specialized;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for SPAMfilter.
	/// </summary>
	public abstract class SPAMfilter : MarshalByRefObject, ISPAMfilter
	{
		/*	This interface defines the properties PellaLor Engine exposes to
		*   plugable spam filters.
		*/

		
		public virtual FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties)
		{
			return  FILTER_MESSAGE_RESPONSE.adUnspecified;
		}


		/// <summary>
		/// saveProperties must be assigned because it is an out parameter; false means the engine
		/// keeps the stored properties unchanged.
		/// </summary>
		public virtual void ProcessClientMessages(string message, ref IMailMessage messageData, ref StringDictionary filterProperties,out bool saveProperties)
		{
			saveProperties = false;
		}

		/// <summary>
		/// Both getters return null by default, so callers must check before use.
		/// </summary>
		public virtual DataSet GetFilterSettings()
		{
			return null;
		}

		// Save the properties
		public virtual void SetFilterSettings(DataSet newSettings)
		{
			return;
		}

		public virtual DataSet GetFilterStatistics()
		{
			return null;
		}

		/// <summary>
		/// Not virtual, so subclasses cannot add cleanup through this method; they can only hide
		/// it.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// An empty string means the filter has no admin page.
		/// </summary>
		public virtual string FilterAdmin
		{
			get
			{
				return "";
			}
		}

		// PROPERTIES - THAT REQUIRES IMPLEMENTATION IN INHERITED CLASSES

		public abstract string ModuleShortName
		{
			get;
		}
		public abstract string ModuleDescription
		{
			get;
		}
		public abstract string ModuleFullName
		{
			get;
		}
		public abstract Guid ModuleGUID
		{
			get;
		}
	}
}

using System;
using System.Data;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for ProcessingFilterEx.
	/// Implements both the pre- and post-processing contracts, so one module can take part in
	/// both stages.
	/// </summary>
	public abstract class ProcessingFilterEx : MarshalByRefObject, IPreProcessingFilter, IProcessingFilter
	{
		public abstract string ModuleShortName
		{
			get ;
		}
		public abstract string ModuleDescription
		{
			get ;
		}
		public abstract string ModuleFullName
		{
			get ;
		}
		public abstract Guid ModuleGUID
		{
			get;
		}

		/// <summary>
		/// Both stage methods default to UNSPECIFIED; overriding only one leaves the other stage as
		/// a no-op.
		/// </summary>
		public virtual MESSAGE_FILTER_RESULT PreProcessMessage(string message)
		{
			return MESSAGE_FILTER_RESULT.UNSPECIFIED;
		}
	
		public virtual MESSAGE_FILTER_RESULT PostProcessMessage(ref IMailMessage message)
		{
			return MESSAGE_FILTER_RESULT.UNSPECIFIED;
		}


		public virtual string GetFilterAdminAssemblyName
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// Null by default, not an empty DataSet.
		/// </summary>
		public virtual DataSet GetFilterSettings()
		{
			return null;
		}

		public virtual void SetFilterSettings(DataSet Settings)
		{
		}
	}
}

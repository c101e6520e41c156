/*
 * Abstract base for filters that inspect a full IMailMessage. Only the four module identity
 * properties must be implemented. Processing returns UNSPECIFIED, the admin assembly name is empty
 * and the settings are null unless a subclass overrides them.
 */
using System;
using System.Data;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for ProcessingFilter.
	/// </summary>
	public abstract class ProcessingFilter : MarshalByRefObject,IProcessingFilter
	{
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
		/// Returns null rather than an empty DataSet, so any reader of the result must handle null.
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

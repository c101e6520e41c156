/*
 * Abstract base for filters that see only the raw message string. Subclasses must supply the four
 * module identity properties. Every other member has a do-nothing default, and being a
 * MarshalByRefObject lets instances be reached by proxy across application domains.
 */
using System;
using System.Data;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for PreProcessingFilter.
	/// </summary>
	public abstract class PreProcessingFilter : MarshalByRefObject,IPreProcessingFilter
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
		/// The default returns UNSPECIFIED (0), so a subclass that does not override this sets no
		/// IGNORE or BLOCK bit.
		/// </summary>
		public virtual PellaLor.Enterprise.Interface.MESSAGE_FILTER_RESULT PreProcessMessage(string message)
		{
			return  MESSAGE_FILTER_RESULT.UNSPECIFIED;
		}

		public virtual string GetFilterAdminAssemblyName
		{
			get
			{
				return "";
			}
		}
 
		public virtual DataSet GetFilterSettings()
		{
			return null;
		}

		public virtual void SetFilterSettings(DataSet Settings)
		{
		}
	}
}

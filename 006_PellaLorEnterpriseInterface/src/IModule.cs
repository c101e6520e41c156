using System;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IModule.
	/// </summary>
	public interface IModule
	{
		/// <summary>
		/// Short name. 15 characters or les
		/// </summary>
		string ModuleShortName
		{
			get;
		}
		/// <summary>
		/// Descriptive name. Maximum 256 characters
		/// </summary>
		string ModuleDescription
		{
			get;
		}
		/// <summary>
		/// Full name. Maximum 256 characters
		/// </summary>
		string ModuleFullName
		{
			get;
		}
		/// <summary>
		/// Unique ID
		/// </summary>
		Guid ModuleGUID
		{
			// Used by the engine's string filterGuid lookups to identify the filter.
			get;
		}
	}
}

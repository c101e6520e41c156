using System.Data;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IMessageFilter.
	/// </summary>
	public interface IMessageFilter : IModule
	{
		/// <summary>
		/// An empty value means the filter has no admin assembly.
		/// </summary>
		string GetFilterAdminAssemblyName
		{
			get;
		}
		DataSet GetFilterSettings();
		void SetFilterSettings(DataSet Settings);
	}
}

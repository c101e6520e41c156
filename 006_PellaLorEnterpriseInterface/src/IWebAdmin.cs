  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IWebAdmin.
	/// </summary>
	public interface IWebAdmin
	{
		/// <summary>
		/// Write-only; the host injects the engine before any admin operation is called.
		/// </summary>
		IEngine PellaLorEngine{ set; }
	}
}

using System.Data;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for BaseSPAMfilterWebAdmin.
	/// </summary>
	public abstract class BaseSPAMfilterWebAdmin : System.Web.UI.WebControls.WebControl
	{
//		Base class for user interface that is displayed on the website
//		when setting the properties for the filter.  

		private DataSet _filterSettings = null;

		/// <summary>
		/// A null settings argument is replaced by an empty DataSet, so FilterSettings never
		/// returns null to derived controls.
		/// </summary>
		public BaseSPAMfilterWebAdmin(DataSet filterSettings)
		{
			_filterSettings = filterSettings;
			if(_filterSettings == null)
			{
				_filterSettings = new DataSet();
			}
		}

		public virtual DataSet FilterSettings
		{
			get
			{
				return _filterSettings;
			}
		}
	}
}

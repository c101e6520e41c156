/*
 * Fills the registration, installation and consultant labels of the start page from the shallow,
 * registry-based installation details. Page_Load reads each table only when it exists and has a
 * row. A missing registry key or Partner entry therefore leaves the matching labels with their
 * declared text.
 */
namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for DefaultPage.
	/// </summary>
	public class DefaultPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
        protected System.Web.UI.WebControls.Label lblRegCompany;
        protected System.Web.UI.WebControls.Label lblRegContact;
        protected System.Web.UI.WebControls.Label lblRegEmail;
        protected System.Web.UI.WebControls.Label lblRegId;
        protected System.Web.UI.WebControls.Label lblRegEngine;
        protected System.Web.UI.WebControls.Label lblDirectory;
        /// <summary>
        /// The consultant labels and pnlConsultant change only when the installation details
        /// include a Consultant table.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblConsultant;
        protected System.Web.UI.WebControls.Label lblConsultantContact;
        protected System.Web.UI.WebControls.Label lblConsultantEmail;
        protected System.Web.UI.WebControls.Panel pnlConsultant;
    
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		///--------------------------------------------------------------------
		/// <summary>	Handles the Load event of the Page object.</summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Labels are filled only on the first request; on postbacks they keep their text
			// through view state, so the cached set is not read again.
			if (!Page.IsPostBack)
			{
				// Get Installation details
				DataSet ds = DataInterface.GetInstallationDetails(true);

				if (ds != null)
				{
					// DataSet.Tables returns null for a name it lacks, hence the null check before
					// the row count.
					if (ds.Tables["Registration"] != null && ds.Tables["Registration"].Rows.Count > 0)
					{
						lblRegCompany.Text	= ds.Tables["Registration"].Rows[0]["Company"].ToString();
						lblRegContact.Text	= ds.Tables["Registration"].Rows[0]["Contact"].ToString();
						// The Email column is filled from the registry value EMail.
						lblRegEmail.Text	= ds.Tables["Registration"].Rows[0]["Email"].ToString();
					}
					if (ds.Tables["Installation"] != null && ds.Tables["Installation"].Rows.Count > 0)
					{
						// Identity holds a Guid, shown in its default hyphenated form.
						lblRegId.Text		= ds.Tables["Installation"].Rows[0]["Identity"].ToString();
						lblRegEngine.Text	= ds.Tables["Installation"].Rows[0]["EngineVersion"].ToString();
						lblDirectory.Text	= ds.Tables["Installation"].Rows[0]["Directory"].ToString();
					}
					if (ds.Tables["Consultant"] != null && ds.Tables["Consultant"].Rows.Count > 0)
					{
						// The Consultant table is created only when its Consultant value is
						// non-empty, so this sets the panel visible; with no table the panel keeps
						// its declared visibility.
						pnlConsultant.Visible = ds.Tables["Consultant"].Rows[0]["Consultant"].ToString() != "";

						lblConsultant.Text	        = ds.Tables["Consultant"].Rows[0]["Consultant"].ToString();
						lblConsultantContact.Text	= ds.Tables["Consultant"].Rows[0]["Contact"].ToString();
						lblConsultantEmail.Text	    = ds.Tables["Consultant"].Rows[0]["Email"].ToString();
					}	
				}
				else
				{	
					lblRegEmail.Text	= 
					lblRegContact.Text	= 
					lblRegCompany.Text  = "Error";
					lblRegId.Text		= 
					lblRegEngine.Text	= 
					lblDirectory.Text	= "Error";
				}
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// The Load handler must be attached before base.OnInit raises Init, or Page_Load would not
		/// run.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion
	}
}

namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for MailboxesAdvancedPage.
	/// </summary>
	public class MailboxesAdvancedPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DropDownList lstDefault;
		protected System.Web.UI.WebControls.Button btnSafe;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		/// <summary>
		/// The dropdown is set only on the first request; view state keeps the user's choice across
		/// postbacks.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Set Default value
			if (!IsPostBack)
			{
				// Index 0 means enabled and index 1 means disabled, so the item order in the
				// markup must match.
				lstDefault.SelectedIndex = AdminInterface.Current.GetDefaultMailboxEnabled() ? 0 : 1;
			}
		}

		#region Web Form Designer generated code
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
			this.btnSafe.Click += new System.EventHandler(this.btnSafe_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnSafe_Click(object sender, System.EventArgs e)
		{
			// Only index 0 saves enabled; any other selection saves disabled.
			AdminInterface.Current.SetDefaultMailboxEnabled(lstDefault.SelectedIndex == 0);
		}
	}
}

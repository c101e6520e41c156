using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace PellaLor.Enterprise.Administration.Pages
{
	/// <summary>
	/// Summary description for MailboxesGroups.
	/// </summary>
	public class MailboxesGroupsPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DropDownList lstRowCount;
		protected System.Web.UI.WebControls.DropDownList lstSortColumn;
		protected System.Web.UI.WebControls.DropDownList lstSortDirection;
		protected System.Web.UI.WebControls.Button btnUpdateList;
		protected System.Web.UI.WebControls.Button btnSave;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

	
		/// <summary>
		/// This page has no logic beyond its designer wiring.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// The designer wiring must run before base.OnInit so that the Load handler is attached in
		/// time.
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

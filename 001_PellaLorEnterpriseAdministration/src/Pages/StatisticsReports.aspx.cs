/*
 * Declares the server controls of a statistics report page: row count and sort lists, a search
 * term with its content list and text box, buttons, five checkboxes and two calendars.
 * InitializeComponent subscribes only to Load, and Page_Load does nothing, so no code in this
 * class reads or fills these controls.
 */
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
	/// Summary description for StatisticsReports.
	/// </summary>
	public class StatisticsReportsPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DropDownList lstRowCount;
		protected System.Web.UI.WebControls.DropDownList lstSortColumn;
		protected System.Web.UI.WebControls.DropDownList lstSortDirection;
		protected System.Web.UI.WebControls.Button btnUpdateList;
		protected System.Web.UI.WebControls.Button btnSave;
		protected System.Web.UI.WebControls.DropDownList lstSearchTerm;
		protected System.Web.UI.WebControls.DropDownList lstSearchTermContent;
		protected System.Web.UI.WebControls.TextBox txtSearchTerm;
		protected System.Web.UI.WebControls.Button btnSearch;
		/// <summary>
		/// No Click handler is attached to Button1 or Button2 in InitializeComponent.
		/// </summary>
		protected System.Web.UI.WebControls.Button Button2;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.CheckBox Checkbox1;
		protected System.Web.UI.WebControls.CheckBox Checkbox2;
		protected System.Web.UI.WebControls.CheckBox Checkbox3;
		protected System.Web.UI.WebControls.CheckBox Checkbox4;
		protected System.Web.UI.WebControls.Calendar Calendar1;
		protected System.Web.UI.WebControls.Calendar Calendar2;
		protected System.Web.UI.WebControls.CheckBox Checkbox5;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
	
		/// <summary>
		/// Runs on both the first load and on postback, and changes no control.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}

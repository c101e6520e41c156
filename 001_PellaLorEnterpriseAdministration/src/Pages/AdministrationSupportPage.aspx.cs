/*
 * Code-behind of the support page. It declares the page's labels, check boxes, radio buttons and
 * buttons, and InitializeComponent attaches only the Load handler, so a request renders the
 * declared controls with their declared state.
 */
namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for AdministrationSupportPage.
	/// </summary>
	public class AdministrationSupportPage : System.Web.UI.Page
	{
		/// <summary>
		/// ASP.NET assigns each protected field the control whose ID matches the field name.
		/// Renaming a field or an ID breaks that link and leaves the field null.
		/// </summary>
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
        /// <summary>
        /// These registration labels carry the same names as those DefaultPage fills from the
        /// installation details, but this class sets none of them.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblRegCompany;
        protected System.Web.UI.WebControls.Label lblRegContact;
        protected System.Web.UI.WebControls.Label lblRegEmail;
        protected System.Web.UI.WebControls.Label lblRegId;
        protected System.Web.UI.WebControls.Label lblRegEngine;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.Label Label4;
        protected System.Web.UI.WebControls.Label Label5;
        protected System.Web.UI.WebControls.Label Label6;
        protected System.Web.UI.WebControls.Label Label7;
        protected System.Web.UI.WebControls.Label Label8;
        protected System.Web.UI.WebControls.Label Label9;
        protected System.Web.UI.WebControls.Label Label10;
        protected System.Web.UI.WebControls.Label Label11;
        /// <summary>
        /// Nine check boxes, two radio buttons and two buttons follow. No handler is attached to
        /// any of them here, so their state reaches the server only as posted values.
        /// </summary>
        protected System.Web.UI.WebControls.CheckBox Checkbox1;
        protected System.Web.UI.WebControls.CheckBox Checkbox2;
        protected System.Web.UI.WebControls.CheckBox Checkbox3;
        protected System.Web.UI.WebControls.CheckBox Checkbox4;
        protected System.Web.UI.WebControls.CheckBox Checkbox5;
        protected System.Web.UI.WebControls.CheckBox Checkbox6;
        protected System.Web.UI.WebControls.CheckBox Checkbox7;
        protected System.Web.UI.WebControls.CheckBox Checkbox8;
        protected System.Web.UI.WebControls.Button Button1;
        protected System.Web.UI.WebControls.CheckBox Checkbox9;
        protected System.Web.UI.WebControls.RadioButton Radiobutton1;
        protected System.Web.UI.WebControls.RadioButton Radiobutton2;
        protected System.Web.UI.WebControls.Button Button2;
    
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit so that the Load handler is attached before
		/// the page raises Init and moves on to Load.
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

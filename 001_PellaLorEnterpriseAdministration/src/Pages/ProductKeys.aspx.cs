/*
 * Shows the product keys that are valid right now and the expired ones in two grids, and compares
 * the mailbox count of the valid keys with the number of users whose FilterEnabled is true. The
 * difference is shown as unused licences, with a warning panel when more mailboxes are enabled
 * than licensed. All of this is computed on the first request only; nothing is recomputed on
 * postback.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Data;

namespace PellaLor.Enterprise.Administration.Pages
{
	/// <summary>
	/// Summary description for ProductKeys.
	/// </summary>
	public class ProductKeysPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DataGrid dgActive;
		protected System.Web.UI.WebControls.DataGrid dgExpired;
		protected System.Web.UI.WebControls.Label lblValidMailboxes;
		protected System.Web.UI.WebControls.Label lblActiveMailboxes;
		protected System.Web.UI.WebControls.Label lblUnused;
		protected System.Web.UI.WebControls.Panel pnlWarning;

		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			if ( !IsPostBack )
			{
				ProductKeys keysOrg = AdminInterface.Current.GetProductKeys();
				// Clone gives an empty copy with the same schema, which collects the rows to show.
				ProductKeys keys = keysOrg.Clone() as ProductKeys;

				long legalLicences = 0;

				foreach ( ProductKeys.ProductKeyRow pkr
					in keysOrg.ProductKey.Rows )
				{
					// Both bounds are strict, so a key whose ValidFrom still lies ahead appears in
					// neither grid, since the expired grid takes only keys whose ValidTo has
					// passed.
					if ( pkr.ValidFrom < DateTime.Now && pkr.ValidTo > DateTime.Now )
					{
						keys.ProductKey.Rows.Add(pkr.ItemArray);
						legalLicences += pkr.Mailboxes;
					}
				}
				dgActive.DataSource = keys.ProductKey;
				dgActive.DataBind();

				lblValidMailboxes.Text = legalLicences.ToString();
				long activeLicences = ((UserList.UserRow[])AdminInterface.Current.GetUserList()
					.User.Select("FilterEnabled='True'")).LongLength;
				lblActiveMailboxes.Text = activeLicences.ToString();
				lblUnused.Text = (legalLicences - activeLicences).ToString();
				// Example: 50 licensed and 53 enabled give -3 in bold red with the warning shown;
				// 50 and 40 give 10 in blue; equal counts give 0 in bold black.
				if ( legalLicences - activeLicences < 0 )
				{
					lblUnused.ForeColor = System.Drawing.Color.Red;
					lblUnused.Font.Bold = true;
					pnlWarning.Visible = true;
				}
				else
				{
					lblUnused.ForeColor = ((legalLicences-activeLicences) > 0) ? 
						System.Drawing.Color.Blue : System.Drawing.Color.Black;
					lblUnused.Font.Bold = ((legalLicences-activeLicences) == 0);
					pnlWarning.Visible = false;
				}
				// Clear empties the copy so that it can collect the expired keys.
				keys.Clear();
				foreach ( ProductKeys.ProductKeyRow pkr
					in keysOrg.ProductKey.Rows )
				{
					if ( pkr.ValidTo < DateTime.Now )
					{
						keys.ProductKey.Rows.Add(pkr.ItemArray);
					}
				}
				// Expired keys are listed with the oldest expiry first.
				dgExpired.DataSource = keys.ProductKey.Select("", "ValidTo ASC");
				dgExpired.DataBind();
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}

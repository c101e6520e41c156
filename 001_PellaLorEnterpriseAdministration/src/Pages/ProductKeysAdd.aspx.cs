/*
 * Collects a product key typed as five groups and checks each group with one shared server
 * validator. It then joins the groups, upper-cases them and passes them to
 * AdminInterface.AddProductKey. The text that call returns, or the exception if it fails, is shown
 * through the cvError validator.
 */
using System;
using System.ComponentModel;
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
	/// Summary description for ProductKeysAdd.
	/// </summary>
	public class ProductKeysAddPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.CustomValidator cvNpk1;
		protected System.Web.UI.WebControls.CustomValidator cvNpk2;
		protected System.Web.UI.WebControls.CustomValidator cvNpk3;
		protected System.Web.UI.WebControls.CustomValidator cvNpk4;
		protected System.Web.UI.WebControls.CustomValidator cvNpk5;
		protected System.Web.UI.WebControls.TextBox txtNp2;
		protected System.Web.UI.WebControls.TextBox txtNp3;
		protected System.Web.UI.WebControls.TextBox txtNp4;
		protected System.Web.UI.WebControls.TextBox txtNp5;
		protected System.Web.UI.WebControls.TextBox txtNp1;
		protected System.Web.UI.WebControls.Button btnAddProductKey;
		protected System.Web.UI.WebControls.CustomValidator cvError;
		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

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
			this.cvNpk1.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.PKSEQ_VALIDATE);
			this.cvNpk2.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.PKSEQ_VALIDATE);
			this.cvNpk3.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.PKSEQ_VALIDATE);
			this.cvNpk4.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.PKSEQ_VALIDATE);
			this.cvNpk5.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.PKSEQ_VALIDATE);
			this.btnAddProductKey.Click += new System.EventHandler(this.btnAddProductKey_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnAddProductKey_Click(object sender, System.EventArgs e)
		{
			// IsValid covers all five group validators, so a key with any failing group is not
			// submitted.
			if ( Page.IsValid )
			{
				try 
				{
					cvError.Text = AdminInterface.Current.AddProductKey( (txtNp1.Text + txtNp2.Text +
						txtNp3.Text + txtNp4.Text + txtNp5.Text).ToUpper());
					// Marking cvError invalid is what makes it display the Text just set, even
					// when the call succeeded.
					cvError.IsValid = false;
				} 
				catch ( Exception ex )
				{
					cvError.IsValid = false;
					cvError.ErrorMessage = ex.ToString();
				}
			}
		}


		private void PKSEQ_VALIDATE( Object source, ServerValidateEventArgs args)
		{
			// Each group is four key characters followed by one check character.
			if ( args.Value.Length != 5 )
			{
				args.IsValid = false;
				return;
			}
			String Alpha = "ABCDEFGHIJKLMNPQRSTUVWXYZ123456789";

			String Npk = args.Value.Substring(0,4).ToUpper();
			String Seq = args.Value.Substring(4,1).ToUpper();
			
			int OrgSum, AsciCharValue;
			OrgSum = AsciCharValue = 0;

			// Adds the character codes of the four upper-cased characters, then adds the decimal
			// digits of that sum, and takes the result modulo the 34 characters of Alpha to pick
			// the expected check character. Example: "ABCD" gives 65+66+67+68 = 266, its digits
			// give 2+6+6 = 14, 14 % 34 = 14, and Alpha[14] is "P", so "ABCDP" passes.
			for ( int i = 0; i < 4; i ++ )
				OrgSum = OrgSum + Npk[i];
			String CharValue = OrgSum.ToString();

			for ( int i=0; i<CharValue.Length; i++)
				AsciCharValue = AsciCharValue + Convert.ToInt32(CharValue.Substring(i,1));

			int ValidSeq = AsciCharValue % Alpha.Length;
			
			String ExpectedSeq = Alpha.Substring(ValidSeq,1);

			args.IsValid = (Seq.ToUpper() == ExpectedSeq.ToUpper());
			
		}
	}
}

/*
 * Shows and saves the POSTPROCESSING_TYPE flags held by AdminInterface.Current, through a delete
 * radio button, a move radio button and a mark-as-read check box. The flags are read once on the
 * first request, and btnSavePost_Click writes them back.
 */
namespace PellaLor.Enterprise.Administration.Pages {
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	
	using PellaLor.Enterprise.Interface;
	/// <summary>
	/// Summary description for FiltersAdvancedPage.
	/// </summary>
	public class FiltersAdvancedPage : System.Web.UI.Page	{
		
		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected System.Web.UI.WebControls.RadioButton rbMove;
		protected System.Web.UI.WebControls.CheckBox chbMarkAsRead;
		protected System.Web.UI.WebControls.RadioButton rbDelete;
		protected System.Web.UI.WebControls.Button btnSavePost;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (!IsPostBack)
			{
				POSTPROCESSING_TYPE postProcessingOption = AdminInterface.Current.GetPostProcessing();

				// (x & F) == F holds only when every bit of F is set. Move is tested first, so a
				// value holding both the move and delete flags shows as Move, and a value with
				// neither leaves both radio buttons unchecked.
				if ((postProcessingOption & POSTPROCESSING_TYPE.adMoveToSPAMfolder) == POSTPROCESSING_TYPE.adMoveToSPAMfolder)
				{
					rbMove.Checked = true;
					// Mark-as-read is loaded only together with Move; otherwise the check box
					// keeps its declared state.
					chbMarkAsRead.Checked = (postProcessingOption & POSTPROCESSING_TYPE.adMarkAsRead) == POSTPROCESSING_TYPE.adMarkAsRead;
				}
				else if ((postProcessingOption & POSTPROCESSING_TYPE.adDelete) == POSTPROCESSING_TYPE.adDelete)
				{
					rbDelete.Checked = true;
				}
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
			this.btnSavePost.Click += new System.EventHandler(this.btnSavePost_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		
		///----------------------------------------------------
		/// <summary>	Saves the post-filter options.</summary>
		///----------------------------------------------------
		///
		/// <returns></returns>
		private void btnSavePost_Click(object sender, System.EventArgs e)
		{
			// Delete is saved alone, which drops any mark-as-read flag. With neither radio button
			// checked, nothing is saved.
			if (rbDelete.Checked)
			{
				AdminInterface.Current.SetPostProcessing(POSTPROCESSING_TYPE.adDelete);
			}					
			else if (rbMove.Checked)
			{
				POSTPROCESSING_TYPE option = POSTPROCESSING_TYPE.adMoveToSPAMfolder;
				if (chbMarkAsRead.Checked)
				{
					// Move with the box checked saves adMoveToSPAMfolder | adMarkAsRead as one
					// value.
					option |= POSTPROCESSING_TYPE.adMarkAsRead;
				}
				
				AdminInterface.Current.SetPostProcessing(option);
			}
		}
	}
}

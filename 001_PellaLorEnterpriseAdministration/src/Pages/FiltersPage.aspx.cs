namespace PellaLor.Enterprise.Administration.Pages {
	using System;
	using System.Data;
	using System.Reflection;
	using System.Threading;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	
	using PellaLor.Enterprise.Interface;
	/// <summary>
	/// Summary description for FiltersPage.
	/// </summary>
	public class FiltersPage : System.Web.UI.Page {
		/// <summary>
		/// The edit state is mirrored in ViewState under _EditGUID, _EditMod and _EditFN so it
		/// survives postbacks.
		/// </summary>
		public string editGUID     = "";
		private string editModule  = "";
		private string editFN      = "";

		private System.Web.UI.Control editControl = null;
		
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DataGrid grFilters;
		protected System.Web.UI.WebControls.Panel pnlEdit;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;

		private void Page_Load(object sender, System.EventArgs e) {
			// The grid is bound only on the first request; view state restores its rows on
			// postbacks.
			if (!Page.IsPostBack)  {
				BindData();
			}

			// The editor of the filter the request names is built on every request, before
			// postback events fire: first shown, it binds the stored settings; on a postback its
			// posted values are read and its Save click is handled.
			if (Request["GUID"] != null) {
				BindEditPage(Request["GUID"]);
			}

			// The three ViewState keys are always written together, so checking one is enough
			// before reading all three.
			if (ViewState["_EditGUID"] != null) {
				editGUID	= ViewState["_EditGUID"].ToString();
				editModule	= ViewState["_EditMod"].ToString();
				editFN		= ViewState["_EditFN"].ToString();
			}

			// Storing empty strings makes the keys non-null, so the restore step above can call
			// ToString on every later postback.
			if (editGUID == "" && editModule == "") {
				ViewState["_EditGUID"] = "";
				ViewState["_EditMod"]  = "";
				ViewState["_EditFN"]   = "";
			}
		}
		
		private void BindData() {
			DataSet ds = DataInterface.GetInstallationDetails(false);
			
			if (ds != null) {
				grFilters.DataSource = ds.Tables["Filter"];
				grFilters.DataBind();
			}
		}

		///--------------------------------------------------------------------
		/// <summary>	Adds the filter admin.</summary>
		/// <returns></returns>
		private void AddFilterAdmin() {
			// The panel stays hidden unless an editor control is created.
			pnlEdit.Visible = false;

			try  {
				string[] module = editModule.Split(',');

				Assembly assembly = Assembly.LoadFrom(editFN);
				
				// Only the part before the first comma is used as the type name; Trim removes any
				// surrounding spaces.
				editControl = assembly.CreateInstance(module[0].Trim(),
					true,
					BindingFlags.CreateInstance,
					null,
					new object[] {
									AdminInterface.Current.GetFilterSettings(editGUID)
								 },
					System.Threading.Thread.CurrentThread.CurrentCulture,
					null) as System.Web.UI.Control;
				
				if (editControl != null) {
					pnlEdit.Controls.Add(editControl);

					pnlEdit.Visible = true;

					// Add Save button;
					Button btnSave = new Button();
					btnSave.Text = "Save changes";
					btnSave.Click += new System.EventHandler(this.btnSave_Click);

					pnlEdit.Controls.Add(new LiteralControl("<div align=\"right\"><hr width=\"100%\" size=1 noshade />"));
					pnlEdit.Controls.Add(btnSave);
					pnlEdit.Controls.Add(new LiteralControl("</div>"));
				}
			} catch(Exception ex) {
				Response.Write(ex.ToString());
				// After a failure the edit state is cleared, so later postbacks do not try to load
				// the same editor again.
				ViewState["_EditGUID"] = "";
				ViewState["_EditMod"]  = "";
				ViewState["_EditFN"]   = "";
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
			this.grFilters.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.grFilters_ItemCommand);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		#endregion

		private void grFilters_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e) {
			// The clicked row is shown as selected.
			grFilters.SelectedIndex = e.Item.ItemIndex;

			// A click on the filter already open changes nothing. Any other filter is opened by a
			// request naming it, as Filter.aspx is, so that its editor shows the stored settings.
			// Cell 0 of the grid row must hold the filter GUID text.
			if (Request["GUID"] != e.Item.Cells[0].Text)
			{
				Response.Redirect(Request.FilePath + "?GUID=" + e.Item.Cells[0].Text);
			}
		}
		
		/// <summary>
		/// Builds the editor for a filter GUID and records that GUID under the cache key that
		/// btnSave_Click reads.
		/// </summary>
		private void BindEditPage(string GUID)
		{
			DataSet ds = DataInterface.GetInstallationDetails(false);

			DataRow[] dr = ds.Tables["Filter"].Select("FilterGUID = '"+GUID+"'");
				
			if (dr.Length == 0)
			{
				return;
			}
				
			Assembly assembly = Assembly.LoadFrom(dr[0]["FilterFilename"].ToString());
			string typename = dr[0]["FilterAdminTypeName"].ToString().Split(',')[0];
				
			editControl = assembly.CreateInstance(
							typename,
							true,
							BindingFlags.CreateInstance,
							null,
							new object[] {
											AdminInterface.Current.GetFilterSettings(dr[0]["FilterGUID"].ToString())
										 },
							System.Threading.Thread.CurrentThread.CurrentCulture,
							null) as System.Web.UI.Control;
				
			if (editControl != null)
			{
				pnlEdit.Controls.Add(editControl);

				pnlEdit.Visible = true;

				// Add Save button;
				Button btnSave = new Button();
				btnSave.Text = "Save changes";
				btnSave.Click += new System.EventHandler(this.btnSave_Click);

				pnlEdit.Controls.Add(new LiteralControl("<div align=\"right\"><hr width=\"100%\" size=1 noshade />"));
				pnlEdit.Controls.Add(btnSave);
				pnlEdit.Controls.Add(new LiteralControl("</div>"));
			}
			
			// The GUID is recorded even when no editor control was created.
			Page.Cache["Filter-CurrentEdit" + Session.SessionID] = GUID;
		}
		
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			if (Page.Cache["Filter-CurrentEdit" + Session.SessionID] != null)
			{
				// The type test skips saving when the editor is null or is not a
				// BaseSPAMfilterWebAdmin.
				if (editControl is BaseSPAMfilterWebAdmin) {
					AdminInterface.Current.SetFilterSettings(
						Page.Cache["Filter-CurrentEdit" + Session.SessionID].ToString(), 
						((BaseSPAMfilterWebAdmin)editControl).FilterSettings);
				}
			}
		}
	}
}

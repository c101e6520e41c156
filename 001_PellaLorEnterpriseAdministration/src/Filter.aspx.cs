/*
 * Shows the admin editor of the filter named by the GUID request value and saves its settings.
 * Page_Load finds the filter in the full installation details, creates its admin control from the
 * listed assembly with the stored settings, and adds it to Panel1 with a Save button.
 * btnSave_Click writes the control's FilterSettings back under the lower-cased GUID.
 */
namespace PellaLor.Enterprise.Administration
{
	using System;
	using System.Data;
	using System.Reflection;
	using System.Threading;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	
	using PellaLor.Enterprise.Interface;

	/// <summary>
	/// Summary description for FConfigure.
	/// </summary>
	public class FConfigure : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Panel Panel1;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// The editor is rebuilt on every request, postbacks included, because the Save button
			// created here raises Click only if it exists again when the postback is processed.
			if (Request["GUID"] != null)
			{
				DataSet ds = DataInterface.GetInstallationDetails(false);

				// Quotes are doubled because the GUID is spliced into a DataTable.Select
				// expression, where a single quote would end the string literal.
				DataRow[] dr = ds.Tables["Filter"].Select("FilterGUID = '"+Request["GUID"].Replace("'", "''")+"'");
				
				if (dr.Length == 0)
				{
					return;
				}
				
				Assembly assembly = Assembly.LoadFrom(dr[0]["FilterFilename"].ToString());
				// Keeping the text before the first comma turns an assembly-qualified name such as
				// "Ns.Type, Asm" into "Ns.Type".
				string typename = dr[0]["FilterAdminTypeName"].ToString().Split(',')[0];
				
				// The true argument makes the type lookup ignore case, and the object array goes
				// to a constructor that takes the stored settings. An instance that is not a
				// Control becomes null through the as cast.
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
					Panel1.Controls.Add(editControl);

					// Add Save button;
					Button btnSave = new Button();
					btnSave.Text = "Save changes";
					btnSave.Click += new System.EventHandler(this.btnSave_Click);

					Panel1.Controls.Add(new LiteralControl("<div align=\"right\"><hr width=\"100%\" size=1 noshade />"));
					Panel1.Controls.Add(btnSave);
					Panel1.Controls.Add(new LiteralControl("</div>"));
				}
			}
		}
		
		private System.Web.UI.Control editControl = null;
		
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

		private void btnSave_Click(object sender, System.EventArgs e)
		{
			if (editControl != null)
			{
				// The cast throws InvalidCastException when the created control does not derive
				// from BaseSPAMfilterWebAdmin.
				AdminInterface.Current.SetFilterSettings(
					Request["GUID"].ToLower(), 
					((BaseSPAMfilterWebAdmin)editControl).FilterSettings);
			}
		}
	}
}

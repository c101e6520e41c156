namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.ComponentModel;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;

	/// <summary>
	///		Summary description for Graphs.
	/// </summary>
	public partial class Graphs : System.Web.UI.Page
	{
		/// <summary>
		/// pStart and pEnd are Windows file times in 100 ns ticks. A missing value converts to 0,
		/// which is the start of the file-time epoch. Non-numeric text throws FormatException.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Parameters
			DateTime fromDate = DateTime.FromFileTimeUtc(Convert.ToInt64(Request["pStart"]));
			DateTime toDate   = DateTime.FromFileTimeUtc(Convert.ToInt64(Request["pEnd"]));
			CreateWeeklyGraph(fromDate, toDate);
			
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

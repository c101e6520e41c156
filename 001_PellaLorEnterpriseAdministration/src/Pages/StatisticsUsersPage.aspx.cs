/*
 * Reports per-mailbox statistics over the 30 days up to today. A first request fills three ranked
 * grids. A row command in any grid, or a completed search, fetches one mailbox's period statistics
 * and caches them under a key built from the session ID. BindUser reads only that cache entry and
 * shows labels, a graph image and data columns, or hides them all when the entry is missing or
 * empty.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PellaLor.Enterprise.Data;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Administration.Controls;


namespace PellaLor.Enterprise.Administration.Pages
{
	public class StatisticsUsersPage : System.Web.UI.Page
	{
		#region Webcontrols

		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected DataGrid dgTopProcessed;
		protected DataGrid dgTopBlocked;
		protected DataGrid dgTopIgnored;

		protected Label lblCUsername;
		protected Label lblCLogin;
		protected Label lblCEmail;
		protected PellaLor.Enterprise.Administration.Controls.Searcher Searcher;
		protected Panel pnlDetails;
		protected Label lblCImage;
		protected System.Web.UI.WebControls.Image imgGraph;
		protected CustomValidator Validator;
		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		#endregion

		#region Pageload

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Grids are bound only on the first request, so postbacks reach the ItemCommand
			// handler without querying the top lists again.
			if(!IsPostBack)
			{
				TopLists Top = AdminInterface.Current.GetTopLists();
				// Each grid gets only the rows of one statistic kind, highest count first, with
				// ties ordered by full name.
				dgTopProcessed.DataSource = Top.TopStatistics.Select("TopStatisticsName='Processed'", "Count DESC, FullName ASC");
				dgTopProcessed.DataBind();
				dgTopBlocked.DataSource = Top.TopStatistics.Select("TopStatisticsName='Blocked'", "Count DESC, FullName ASC");
				dgTopBlocked.DataBind();
				dgTopIgnored.DataSource = Top.TopStatistics.Select("TopStatisticsName='Ignored'", "Count DESC, FullName ASC");
				dgTopIgnored.DataBind();
				imgGraph.Visible = false;
			}
		}
		
		#endregion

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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.dgTopProcessed.ItemCommand += new DataGridCommandEventHandler(this.dgTopProcessed_ItemCommand);
			this.dgTopBlocked.ItemCommand += new DataGridCommandEventHandler(this.dgTopProcessed_ItemCommand);
			this.dgTopIgnored.ItemCommand += new DataGridCommandEventHandler(this.dgTopProcessed_ItemCommand);
			this.Searcher.SearchComplete += new PellaLor.Enterprise.Administration.Controls.OnSearchComplete(this.Searcher_SearchComplete);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region Top lists

		private void dgTopProcessed_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			// All three grids share this handler, and the clicked row's first cell is passed as
			// the mailbox identifier.
			PeriodicalStatistics userStatistics = AdminInterface.Current.GetUserPeriodStatistics(e.Item.Cells[0].Text, DateTime.Today.AddDays(-30), DateTime.Today);
			// The selection is stored in the application cache under a key of this session, so each
			// session keeps its own current mailbox.
			Page.Cache["SUsers-Current" + Session.SessionID] = userStatistics;
			BindUser();
		}
		
		private void BindUser()
		{
			// The as-cast yields null when nothing is cached for this session, which leads to the
			// cleared state below.
			PeriodicalStatistics userStatistics = (Page.Cache["SUsers-Current" + Session.SessionID] as PeriodicalStatistics);
			if(userStatistics == null || userStatistics.PeriodStatistics == null || userStatistics.PeriodStatistics.Rows.Count == 0)
			{
				pnlDetails.Visible = false;
				imgGraph.Visible = false;
				lblCEmail.Text = lblCLogin.Text = lblCUsername.Text = lblCImage.Text = "";
				return;
			}

			// Every detail comes from the first period row, and the graph URL carries that row's
			// UserUID and the same 30-day bounds as UTC file times.
			pnlDetails.Visible = imgGraph.Visible = true;

			//Set pic
			imgGraph.ImageUrl = "g.aspx?UID=" + userStatistics.PeriodStatistics[0]["UserUID"].ToString() + "&pStart=" + DateTime.Today.AddDays(-30).ToFileTimeUtc() + "&pEnd=" + DateTime.Today.ToFileTimeUtc();
			lblCEmail.Text = HttpUtility.HtmlEncode(userStatistics.PeriodStatistics[0]["Email"].ToString());
			lblCLogin.Text = HttpUtility.HtmlEncode(userStatistics.PeriodStatistics[0]["UserName"].ToString());
			lblCImage.Text = lblCUsername.Text = HttpUtility.HtmlEncode(userStatistics.PeriodStatistics[0]["FullName"].ToString());


			// Columns are built as new controls on each call and appended to pnlDetails, and the
			// totals column uses class cl1.
			Panel UserColumn = new Panel();
			pnlDetails.Controls.Add(UserColumn);
			UserColumn.CssClass = "cl1";
			ListData listData = new ListData();
			UserColumn.Controls.Add(listData);
			listData.Title = "Total";
			listData.DataSource = userStatistics.StatisticsData;
			listData.DataBind();

			

			//get Filters
			DataSet ds = DataInterface.GetInstallationDetails(false);
			// Filter columns continue the class cycle, so three filters get cl2, cl3 and cl1,
			// because the index wraps to 1 once it passes 3.
			int cssIndex = 2;
			foreach(DataRow r in ds.Tables["Filter"].Rows)
			{
				UserColumn = new Panel();
				pnlDetails.Controls.Add(UserColumn);
				UserColumn.CssClass = "cl" + cssIndex;
				cssIndex++;
				if(cssIndex>3) cssIndex = 1;
				listData = new ListData();
				UserColumn.Controls.Add(listData);
				listData.Title = r["FilterName"].ToString();
				listData.DataSource = userStatistics.StatisticsData.Select("FilterGUID='" + r["FilterGUID"].ToString() + "'");
				listData.DataBind();
			}
		}

		#endregion

		#region Searcher

		private void Searcher_SearchComplete(object sender, int rowCount, DataTable results)
		{
			// With no match, the cached selection is dropped so that BindUser hides the details,
			// and the validator shows the not-found message.
			if(rowCount == 0)
			{
				Page.Cache.Remove("SUsers-Current" + Session.SessionID);
				BindUser();
				Validator.IsValid = false;
				Validator.ErrorMessage = "Mailbox not found";
				return;
			}
			Validator.ErrorMessage = rowCount + " mailboxes found.";
			// The first result with period rows becomes the current selection and ends the loop,
			// and each earlier result without data adds a line to the message.
			foreach(DataRow r in results.Rows)
			{
				PeriodicalStatistics userStatistics = AdminInterface.Current.GetUserPeriodStatistics(r["UID"].ToString(), DateTime.Today.AddDays(-30), DateTime.Today);
				if(userStatistics.PeriodStatistics.Rows.Count > 0)
				{
					Page.Cache["SUsers-Current" + Session.SessionID] = userStatistics;
					BindUser();
					break;
				}
				Validator.ErrorMessage += "<br />No data found for mailbox: " + HttpUtility.HtmlEncode(r["Fullname"].ToString());
			}
			// The validator is marked invalid in every case so that it displays the summary
			// message, including the found count.
			Validator.IsValid = false;
		}

		#endregion
	}
}

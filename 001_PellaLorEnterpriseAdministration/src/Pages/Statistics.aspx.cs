/*
 * Builds a statistics page for a period chosen by the pStart request value. An empty value means
 * today, "week" and "month" mean ranges that end at tomorrow's midnight, and any other value is
 * parsed together with pEnd as an explicit range. The page adds a list of the period's statistics,
 * plus an all-time list when the period starts today. It stores the period's statistics in the
 * cache under a new GUID and puts that key and the range into the graph image URL. It then adds
 * one list for each filter in the installation details, limited to that filter's rows.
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
	/// Summary description for Statistics.
	/// </summary>
	public class StatisticsPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.Label lblPageTitle;
		protected System.Web.UI.WebControls.Label lblGraphTitle;
		protected System.Web.UI.WebControls.Image imgGraph;
		protected System.Web.UI.WebControls.Panel pnlGlobal;
		protected System.Web.UI.WebControls.Panel pnlFilters;

		protected System.Web.UI.HtmlControls.HtmlForm Form1;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (!IsPostBack)
			{
				DateTime pStart = DateTime.MinValue;
				DateTime pEnd = DateTime.MaxValue;

				string ps = Request["pStart"];
				if (ps == null || ps == "")
				{
					// for today
					pStart = DateTime.Today;
					// Today's range runs from midnight to the next midnight.
					pEnd = pStart.AddDays(1);
					lblPageTitle.Text = "Today";
					lblGraphTitle.Text = "Todays";
				}
				else
				{
					switch (ps.ToLower())
					{
						case "week":
							// week view
							pStart = DateTime.Today.AddDays(-7);
							pEnd = DateTime.Today.AddDays(1);
							lblPageTitle.Text = "Last week";
							lblGraphTitle.Text = "Last weeks";
							break;
						case "month":
							// month view
							pStart = DateTime.Today.AddMonths(-1);
							pEnd = DateTime.Today.AddDays(1);
							lblPageTitle.Text = "Last month";
							lblGraphTitle.Text = "Last months";
							break;
						default:
							// period view
							try
							{
								pStart = Convert.ToDateTime(ps);
								pEnd = DateTime.Parse(Request["pEnd"]);
							}
							catch 
							{ 
								// An unreadable or missing date gives a range from the earliest date
								// a file time holds up to today.
								pStart = DateTime.FromFileTimeUtc(0);
								pEnd = DateTime.Today;
							}
							lblPageTitle.Text = "Period " + pStart.ToString() + " - " + pEnd.ToString();
							lblGraphTitle.Text = "Period";
							break;

					}
				}
				// This holds for the default view and for an explicit start at today's midnight;
				// "week" and "month" never match it.
				if (pStart == DateTime.Today)
				{
				    PellaLor.Enterprise.Administration.Controls.ListData lstData 
						= new PellaLor.Enterprise.Administration.Controls.ListData();
					pnlGlobal.Controls.Add(lstData);
					lstData.Title = "Global statistics";
					// MinValue to MaxValue requests the statistics over all time.
					PellaLor.Enterprise.Data.PeriodicalStatistics globalStatistics = AdminInterface.Current.GetGlobalPeriodStatistics(
						DateTime.MinValue, DateTime.MaxValue);
					lstData.DataSource = globalStatistics.StatisticsData;
					lstData.DataBind();
				}
                PellaLor.Enterprise.Administration.Controls.ListData lstData2 
					= new PellaLor.Enterprise.Administration.Controls.ListData();
				pnlGlobal.Controls.Add(lstData2);
				lstData2.Title = lblGraphTitle.Text + " statistics";
				PellaLor.Enterprise.Data.PeriodicalStatistics periodStatistics = AdminInterface.Current.GetGlobalPeriodStatistics(
					pStart, pEnd);
				// A new GUID for each request keeps each request's cached statistics separate.
				string cacheGuid = Guid.NewGuid().ToString("D");

				// The entry expires two minutes after it is added, however often it is read.
				this.Page.Cache.Add(cacheGuid,periodStatistics, null, DateTime.Now.AddMinutes(2), System.Web.Caching.Cache.NoSlidingExpiration, 
					System.Web.Caching.CacheItemPriority.Normal, null);
				// Start and end are sent as file-time integers, so no date text goes into the URL.
				this.imgGraph.ImageUrl="g.aspx?id="+cacheGuid+"&pStart="+pStart.ToFileTimeUtc()+"&pEnd="+pEnd.ToFileTimeUtc();

				// The statistics are cached and the graph URL is set even when nothing came back;
				// only the lists are skipped.
				if (periodStatistics == null || periodStatistics.StatisticsData == null)
				{
					return;
				}
				lstData2.DataSource = periodStatistics.StatisticsData;
				lstData2.DataBind();
				//Get Filter List
				DataSet installationData = DataInterface.GetInstallationDetails(false);
				bool toggle = false;
				foreach (DataRow installation in installationData.Tables["Filter"].Rows)
				{
					Panel filterPanel = new Panel();
					// The panels alternate between the CSS classes "cl1" and "cl2".
					filterPanel.CssClass = "cl" + (toggle ? "2" : "1");
					pnlFilters.Controls.Add(filterPanel);
					lstData2 = new PellaLor.Enterprise.Administration.Controls.ListData();
					filterPanel.Controls.Add(lstData2);
					lstData2.Title = installation["FilterName"].ToString() + " statistics";
					// FilterGUID is quoted as a string literal in the Select filter expression.
					lstData2.DataSource = periodStatistics.StatisticsData.Select("FilterGUID='" + installation["FilterGUID"].ToString() + "'");
					lstData2.DataBind();
					toggle = !toggle;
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}

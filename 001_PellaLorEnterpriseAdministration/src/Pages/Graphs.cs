namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;

	using PellaLor.Enterprise.Data;
	using PellaLor.Enterprise.Administration.Graph;

	public partial class Graphs
	{
		/// <summary>
		/// Draws Processed, Blocked and Ignored per time stamp over the period, from the statistics
		/// Statistics.aspx cached under "id" or from those of the user "UID", and sends a PNG. An
		/// expired cache entry gives an empty graph.
		/// </summary>
		private void CreateWeeklyGraph(DateTime fromDate, DateTime toDate)
		{
			PeriodicalStatistics ps = Request["UID"] != null
				? AdminInterface.Current.GetUserPeriodStatistics(Request["UID"], fromDate, toDate)
				: Cache[Request["id"]] as PeriodicalStatistics;

			// As ListData totals them: Processed is the largest count of a time stamp, since every
			// filter sees each message, while Blocked and Ignored are summed over the filters.
			SortedList stamps = new SortedList();
			if (ps != null)
			{
				foreach (DataRow row in ps.StatisticsData.Rows)
				{
					long[] counts = stamps[row["TimeStamp"]] as long[];
					if (counts == null) stamps[row["TimeStamp"]] = counts = new long[3];
					counts[0] = Math.Max(counts[0], (long)row["Processed"]);
					counts[1] += (long)row["Blocked"];
					counts[2] += (long)row["Ignored"];
				}
			}

			DateTime[] x = new DateTime[stamps.Count];
			stamps.Keys.CopyTo(x, 0);
			GraphPane pane = new GraphPane(new Rectangle(0, 0, 600, 250), fromDate.ToLocalTime(), toDate.ToLocalTime());
			string[] labels = { "Processed", "Blocked", "Ignored" };
			Color[] colors = { Color.Green, Color.Red, Color.Blue };
			for (int i = 0; i < 3; i++)
			{
				double[] y = new double[x.Length];
				for (int j = 0; j < x.Length; j++) y[j] = ((long[])stamps.GetByIndex(j))[i];
				pane.AddCurve(labels[i], colors[i], x, y);
			}

			// PNG encoding needs a seekable stream, so the image is saved to memory first.
			using (Bitmap bitmap = new Bitmap(600, 250))
			using (Graphics g = Graphics.FromImage(bitmap))
			using (MemoryStream png = new MemoryStream())
			{
				pane.Draw(g);
				bitmap.Save(png, ImageFormat.Png);
				Response.ContentType = "image/png";
				png.WriteTo(Response.OutputStream);
			}
		}
	}
}

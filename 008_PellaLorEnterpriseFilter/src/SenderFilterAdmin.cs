/*
 * Provides an ASP.NET control for editing four comma-separated sender lists: whitelist and
 * blacklist, each split into emails and domains. The lists are stored in row 0 of table 0 of the
 * settings DataSet. OnInit builds the list boxes, text boxes and buttons. On the first request,
 * Load copies the stored strings into the list boxes, and view state carries the items across
 * later postbacks. Clicks add or remove single entries. Reading FilterSettings writes the current
 * items back into the row.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace PellaLor.Enterprise.Filter
{
	[DefaultProperty("Text"), 
		ToolboxData("<{0}:FilterAdmin runat=server></{0}:FilterAdmin>")]
	public class SenderFilterAdmin : PellaLor.Enterprise.Interface.BaseSPAMfilterWebAdmin 
	{
		// Controls
		private Table TblMain;

		/// <summary>
		/// Each item in these boxes is one email or domain. With EnableViewState on, the items
		/// survive postbacks without being reloaded from settings.
		/// </summary>
		private ListBox We;
		private ListBox Wd;
		private ListBox Be;
		private ListBox Bd;

		private TextBox txtWeAdd;
		private TextBox txtWdAdd;
		private TextBox txtBeAdd;
		private TextBox txtBdAdd;

		private Button btnWeAdd;
		private Button btnWdAdd;
		private Button btnWeRemove;
		private Button btnWdRemove;
		private Button btnBeAdd;
		private Button btnBdAdd;
		private Button btnBeRemove;
		private Button btnBdRemove;

		public SenderFilterAdmin(DataSet filterSettings) : base(filterSettings)
		{
		}

		/// <summary>
		/// The getter ensures the table exists with its four string columns and exactly one row,
		/// then overwrites that row from the list boxes. For example, Wd items "a.com" and "b.com"
		/// give GWLD "a.com,b.com". The row is only accepted when it is first created, so later
		/// overwrites remain pending changes.
		/// </summary>
		public override DataSet FilterSettings
		{
			get
			{
				DataTable dt;
				if (base.FilterSettings.Tables.Count == 0)
				{
					dt = new DataTable();
					dt.BeginInit();
					dt.Columns.Add(new DataColumn("GWLE", typeof(string)));
					dt.Columns.Add(new DataColumn("GWLD", typeof(string)));
					dt.Columns.Add(new DataColumn("GBLE", typeof(string)));
					dt.Columns.Add(new DataColumn("GBLD", typeof(string)));
					dt.EndInit();
					base.FilterSettings.Tables.Add(dt);
				}

				DataRow dr = null;
				if (base.FilterSettings.Tables[0].Rows.Count == 0)
				{
					dr = base.FilterSettings.Tables[0].NewRow();

					// Blank strings rather than DBNull, so a new row starts as four empty lists.
					dr["GWLE"] = dr["GWLD"] = dr["GBLE"] = dr["GBLD"] = "";

					base.FilterSettings.Tables[0].BeginLoadData();
					base.FilterSettings.Tables[0].Rows.Add(dr);
					base.FilterSettings.Tables[0].EndLoadData();
					base.FilterSettings.Tables[0].AcceptChanges();
				}
				else
					dr = base.FilterSettings.Tables[0].Rows[0];

				string s = "";
				foreach (ListItem li in We.Items)
					s += li.Text + ",";
				// Drops the separator left after the last item; an empty box yields "".
				if (s.EndsWith(","))
					s = s.Substring(0, s.Length - 1);
				dr["GWLE"] = s;

				s = "";
				foreach (ListItem li in Wd.Items)
					s += li.Text + ",";
				if (s.EndsWith(","))
					s = s.Substring(0, s.Length - 1);
				dr["GWLD"] = s;

				s = "";
				foreach (ListItem li in Be.Items)
					s += li.Text + ",";
				if (s.EndsWith(","))
					s = s.Substring(0, s.Length - 1);
				dr["GBLE"] = s;

				s = "";
				foreach (ListItem li in Bd.Items)
					s += li.Text + ",";
				if (s.EndsWith(","))
					s = s.Substring(0, s.Length - 1);
				dr["GBLD"] = s;

				return base.FilterSettings;
			}
		}

		/// <summary>
		/// Only the child controls are written, with no wrapping tag of the control's own.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			foreach (Control c in Controls)
				c.RenderControl(output);
		}

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// The child controls are created before the base init, so they exist with their IDs by
			// the time view state and posted values are restored.
			base.OnInit(e);
		}
		
		/// <summary>
		/// All eight buttons share btn_Click and are told apart by CommandArgument. The first
		/// letter is W or B for the list, the second is E or D for email or domain, and the third
		/// is A or R for add or remove.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.SenderFilterAdmin_Load);

			TblMain = new Table();
			We = new ListBox();
			We.ID = "We";
			We.EnableViewState = true;
			We.SelectionMode = ListSelectionMode.Single;
			Wd = new ListBox();
			Wd.ID = "Wd";
			Wd.EnableViewState = true;
			Wd.SelectionMode = ListSelectionMode.Single;
			Be = new ListBox();
			Be.ID = "Be";
			Be.EnableViewState = true;
			Be.SelectionMode = ListSelectionMode.Single;
			Bd = new ListBox();
			Bd.ID = "Bd";
			Bd.EnableViewState = true;
			Bd.SelectionMode = ListSelectionMode.Single;
			txtWeAdd = new TextBox();
			txtWdAdd = new TextBox();
			txtBeAdd = new TextBox();
			txtBdAdd = new TextBox();
			btnWeAdd = new Button();
			btnWeAdd.Text = "Add";
			btnWeAdd.CommandArgument = "WEA";
			btnWeRemove = new Button();
			btnWeRemove.Text = "Remove selected";
			btnWeRemove.CommandArgument = "WER";
			btnWdAdd = new Button();
			btnWdAdd.Text = "Add";
			btnWdAdd.CommandArgument = "WDA";
			btnWdRemove = new Button();
			btnWdRemove.Text = "Remove selected";
			btnWdRemove.CommandArgument = "WDR";
			btnBeAdd = new Button();
			btnBeAdd.Text = "Add";
			btnBeAdd.CommandArgument = "BEA";
			btnBeRemove = new Button();
			btnBeRemove.Text = "Remove selected";
			btnBeRemove.CommandArgument = "BER";
			btnBdAdd = new Button();
			btnBdAdd.Text = "Add";
			btnBdAdd.CommandArgument = "BDA";
			btnBdRemove = new Button();
			btnBdRemove.Text = "Remove selected";
			btnBdRemove.CommandArgument = "BDR";
			btnWeAdd.Click += new EventHandler(btn_Click);
			btnWeRemove.Click += new EventHandler(btn_Click);
			btnWdAdd.Click += new EventHandler(btn_Click);
			btnWdRemove.Click += new EventHandler(btn_Click);
			btnBeAdd.Click += new EventHandler(btn_Click);
			btnBeRemove.Click += new EventHandler(btn_Click);
			btnBdAdd.Click += new EventHandler(btn_Click);
			btnBdRemove.Click += new EventHandler(btn_Click);

			LiteralControl c = new LiteralControl("<p>");
			Controls.Add(c);

			TblMain.CellPadding = 2;
			TblMain.CellSpacing = 2;
			TblMain.BorderWidth = 0;
			TblMain.Width = new Unit("100%");

			TableRow tr = new TableRow();
			TableCell tc = new TableCell();
			tc.ColumnSpan = 3;
			tc.Controls.Add(new LiteralControl("<b>Whitelist:</b>"));
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("Emails:"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("Domains:"));
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(We);
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(Wd);
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("New email:<br />"));
			tc.Controls.Add(txtWeAdd);
			tc.Controls.Add(btnWeAdd);
			tc.Controls.Add(new LiteralControl("<br />"));
			tc.Controls.Add(btnWeRemove);
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("New domain:<br />"));
			tc.Controls.Add(txtWdAdd);
			tc.Controls.Add(btnWdAdd);
			tc.Controls.Add(new LiteralControl("<br />"));
			tc.Controls.Add(btnWdRemove);
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.ColumnSpan = 3;
			tc.Controls.Add(new LiteralControl("<hr width=\"100%\" size=1 noshade />"));
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);
			
			tr = new TableRow();
			tc = new TableCell();
			tc.ColumnSpan = 3;
			tc.Controls.Add(new LiteralControl("<b>Blacklist:</b>"));
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("Emails:"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("Domains:"));
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(Be);
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(Bd);
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			tr = new TableRow();
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("New email:<br />"));
			tc.Controls.Add(txtBeAdd);
			tc.Controls.Add(btnBeAdd);
			tc.Controls.Add(new LiteralControl("<br />"));
			tc.Controls.Add(btnBeRemove);
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
			tr.Cells.Add(tc);
			tc = new TableCell();
			tc.Controls.Add(new LiteralControl("New domain:<br />"));
			tc.Controls.Add(txtBdAdd);
			tc.Controls.Add(btnBdAdd);
			tc.Controls.Add(new LiteralControl("<br />"));
			tc.Controls.Add(btnBdRemove);
			tr.Cells.Add(tc);
			TblMain.Rows.Add(tr);

			Controls.Add(TblMain);
			c = new LiteralControl("</p>");
			Controls.Add(c);
		}

		private void SenderFilterAdmin_Load(object sender, System.EventArgs e)
		{
			// Loading happens only on the first request. On a postback view state already holds
			// the items, and loading again would duplicate them.
			if ((!Page.IsPostBack) && (base.FilterSettings != null && base.FilterSettings.Tables.Count > 0 && base.FilterSettings.Tables[0].Rows.Count > 0))
			{
				DataRow dr = base.FilterSettings.Tables[0].Rows[0];
				if (!dr.IsNull("GWLE"))
				{
					// Pieces are trimmed, lowercased as typed entries are, and blank ones dropped, so
					// "a, ,b" yields two items.
					string[] entries = dr["GWLE"].ToString().Split(',');
					foreach (string entry in entries)
						if (entry.Trim() != "")
							We.Items.Add(entry.Trim().ToLower());
				}

				if (!dr.IsNull("GWLD"))
				{
					string[] entries = dr["GWLD"].ToString().Split(',');
					foreach (string entry in entries)
						if (entry.Trim() != "")
							Wd.Items.Add(entry.Trim().ToLower());
				}

				if (!dr.IsNull("GBLE"))
				{
					string[] entries = dr["GBLE"].ToString().Split(',');
					foreach (string entry in entries)
						if (entry.Trim() != "")
							Be.Items.Add(entry.Trim().ToLower());
				}

				if (!dr.IsNull("GBLD"))
				{
					string[] entries = dr["GBLD"].ToString().Split(',');
					foreach (string entry in entries)
						if (entry.Trim() != "")
							Bd.Items.Add(entry.Trim().ToLower());
				}
			}
		}

		private void btn_Click(object sender, EventArgs e)
		{
			Button b = sender as Button;
			if (null == b)
				return;

			// Any argument not ending in "A" is treated as a remove. An unrecognised one leaves
			// the list null and does nothing.
			if (b.CommandArgument.Length < 3)
				return;

			if (b.CommandArgument.EndsWith("A"))
			{
				TextBox addTxt = null;
				ListBox sameList = null;
				ListBox otherList = null;
				switch (b.CommandArgument)
				{
					case "WEA":
						addTxt = this.txtWeAdd;
						sameList = this.We;
						otherList = this.Be;
						break;
					case "WDA":
						addTxt = this.txtWdAdd;
						sameList = this.Wd;
						otherList = this.Bd;
						break;
					case "BEA":
						addTxt = this.txtBeAdd;
						sameList = this.Be;
						otherList = this.We;
						break;
					case "BDA":
						addTxt = this.txtBdAdd;
						sameList = this.Bd;
						otherList = this.Wd;
						break;
				}

				if (null == addTxt || null == sameList || null == otherList)
					return;

				// Entries loaded from settings are lowercased too, so the duplicate checks below
				// are case-insensitive. A blank entry is not added.
				string entry = addTxt.Text.Trim().ToLower();
				if (entry == "")
					return;
				// Items added from a string have a value equal to their text, so FindByValue
				// matches on the entry itself.
				if (null == sameList.Items.FindByValue(entry))
				{
					// An entry may not appear in both colours of the same kind, and the message
					// replaces the typed text. For example, "BEA" with an email already in We
					// writes "email exists in whitelist emails".
					if (null != otherList.Items.FindByValue(entry))
						addTxt.Text = (b.CommandArgument[1] == 'E' ? "email" : "domain") + " exists in " + (b.CommandArgument.StartsWith("W") ? "blacklist" : "whitelist") + " " + (b.CommandArgument[1] == 'E' ? "emails" : "domains");
					else
						sameList.Items.Add(entry);
				}
				else
					addTxt.Text = (b.CommandArgument[1] == 'E' ? "email" : "domain") + " is already in list";
			}
			else 
			{
				ListBox remList = null;
				switch (b.CommandArgument)
				{
					case "WER":
						remList = this.We;
						break;
					case "WDR":
						remList = this.Wd;
						break;
					case "BER":
						remList = this.Be;
						break;
					case "BDR":
						remList = this.Bd;
						break;
				}
				
				if (null == remList)
					return;

				// SelectedIndex is -1 when nothing is selected, so a remove click without a
				// selection changes nothing.
				if (remList.SelectedIndex < remList.Items.Count && remList.SelectedIndex > -1)
					remList.Items.Remove(remList.Items[remList.SelectedIndex]);
			}

		}
	}
}

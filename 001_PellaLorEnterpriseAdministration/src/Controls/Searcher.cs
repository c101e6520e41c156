/*
 * Renders a search form for the mailbox user list and filters that list when the button is
 * clicked. The field, match method and word are combined into a DataTable filter expression, such
 * as "Name LIKE '%ab%'". The expression runs against the User table of a session-keyed cached
 * UserList, falling back to AdminInterface when the cache is empty. Matching rows are copied into
 * an empty copy of the data set and cached per session with a five-minute sliding expiration.
 * SearchComplete is then raised with the match count and the result table.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using PellaLor.Enterprise.Data;

namespace PellaLor.Enterprise.Administration.Controls
{
	public class Searcher : System.Web.UI.WebControls.WebControl
	{		
		#region UI elements

		protected System.Web.UI.WebControls.DropDownList ddlFields;

		protected System.Web.UI.WebControls.DropDownList ddlMethod;

		protected System.Web.UI.WebControls.TextBox txtWord;

		protected System.Web.UI.WebControls.Button btnSearch;

		#endregion

		#region "Control-specific properties"

		string title = "Search for a mailbox";
		/// <summary>
		/// Each entry is either "fieldName|Display text" or a bare field name; the SearchFields
		/// setter fills it by splitting on commas.
		/// </summary>
		string[] searchFields = new string[0]; //field name|display value

		#endregion

		#region Events

		public event OnSearchComplete SearchComplete;
	
		#endregion

		#region Overridden methods
		public Searcher()
		{
			this.ddlFields = new DropDownList();

			this.Controls.Add(ddlFields);

			this.ddlMethod = new DropDownList();

			this.Controls.Add(ddlMethod);

			this.txtWord = new TextBox();

			this.Controls.Add(txtWord);

			this.btnSearch = new Button();

			this.Controls.Add(btnSearch);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit (e);			

			this.btnSearch.Text = "Search";

			this.btnSearch.Click += new EventHandler(btnSearch_Click);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender (e);

			// Items are added only on the first request, because on postbacks the lists keep their
			// items through view state and adding again would duplicate them.
			if(!this.Page.IsPostBack)
			{

				foreach(string field in searchFields)
				{
					if(field.IndexOf("|") > -1)
					{
						// For "Name|Full name" the item text is "Full name" and its value is
						// "Name", which is what ends up in the filter expression.
						this.ddlFields.Items.Add(new ListItem( field.Split('|')[1], field.Split('|')[0] ));
					}
					else
					{
						this.ddlFields.Items.Add(new ListItem(field, field));
					}
				}

				this.ddlMethod.Items.Add(new ListItem("Equals", SearchType.Equals.ToString()));
				this.ddlMethod.Items.Add(new ListItem("Starts With", SearchType.StartsWith.ToString()));
				this.ddlMethod.Items.Add(new ListItem("Ends With", SearchType.EndsWith.ToString()));
				this.ddlMethod.Items.Add(new ListItem("Contains", SearchType.Contains.ToString()));

				this.txtWord.MaxLength = 30;
			}
		}

		protected override void Render(HtmlTextWriter writer) 
		{			
			writer.Write("<h2>" + Title + "</h2>");

			writer.Write("<table border=\"0\" cellspacing=\"4\" cellpadding=\"4\" width=\"100%\">");
		
			// With one field the list is hidden, but its single item is still selected and still
			// used by the search.
			if(this.ddlFields.Items.Count > 1)
			{
				writer.Write("<tr><td>Search in field:</td><td>");	
				this.ddlFields.RenderControl(writer);
				writer.Write("</td></tr>");
			}

			writer.Write("<tr><td>Where field:</td><td>");	
			this.ddlMethod.RenderControl(writer);

			writer.Write("</td></tr><tr><td>Search for:</td><td>");	
			this.txtWord.RenderControl(writer);
			writer.Write("</td></tr></table>");

			writer.Write("<div align=\"right\">");
			this.btnSearch.RenderControl(writer);
			writer.Write("</div>");
		}   
		#endregion

		#region Search methods
		private void btnSearch_Click(object sender, EventArgs e)
		{
			UserList ul;
			string search = "";

			ul = this.Page.Cache["MAILBOXES_UL" + this.Page.Session.SessionID] as UserList;
            if (ul == null)
                ul = AdminInterface.Current.GetUserList();

			if(this.ddlFields.SelectedValue != "")
				search += this.ddlFields.SelectedValue;

			// The parse ignores case, and it succeeds because the item values are the enum names
			// added in OnPreRender.
			SearchType searchType = (SearchType)Enum.Parse(typeof(SearchType),this.ddlMethod.SelectedValue,true);			

			string word = this.txtWord.Text ?? "";
			// Escaping of LIKE wildcards applies only to the LIKE cases, so a word such as "50%"
			// becomes "50[%]" and matches a literal percent sign.
			string likeWord = EscapeLikeValue(word);

			switch(searchType)
			{
				case SearchType.Contains:
					search += " LIKE '%" + likeWord +"%'";
					break;
				case SearchType.EndsWith:
					search += " LIKE '%" + likeWord +"'";
					break;
				case SearchType.StartsWith:
					search += " LIKE '" + likeWord +"%'";
					break;
				case SearchType.Equals:
					// Equals compares literally, so doubling single quotes is enough here.
					search += " = '"+ word.Replace("'", "''") + "'";
					break;
			}

			DataRow[] rows = ul.User.Select(search);

			// Clone copies the schema with no rows, and rows are added by value because a DataRow
			// cannot belong to two tables.
			DataSet clone = ul.Clone();

			foreach(DataRow row in rows)
			{
				clone.Tables["User"].Rows.Add(row.ItemArray);
			}

			// Removing first matters because Cache.Add does not replace an item already stored
			// under the same key.
			this.Page.Cache.Remove("SEARCHER_LASTRESULTS" + this.Page.Session.SessionID);

			this.Page.Cache.Add("SEARCHER_LASTRESULTS" + this.Page.Session.SessionID, clone.Tables["User"],
				null, System.Web.Caching.Cache.NoAbsoluteExpiration, 
				new TimeSpan(0, 5, 0), System.Web.Caching.CacheItemPriority.Normal, null);

			if(this.SearchComplete != null)
				this.SearchComplete(this, rows.Length, clone.Tables["User"]);			
		}

		/// <summary>
		/// Wraps *, %, [ and ] in brackets and doubles single quotes, so "O'Neil*" becomes
		/// "O''Neil[*]".
		/// </summary>
		private static string EscapeLikeValue(string value)
		{
			StringBuilder sb = new StringBuilder(value.Length);
			foreach(char c in value)
			{
				if(c == '*' || c == '%' || c == '[' || c == ']')
					sb.Append('[').Append(c).Append(']');
				else if(c == '\'')
					sb.Append("''");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
		#endregion

		#region Properties
		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string SearchFields
		{
			get { return String.Join(",",searchFields); }
			// Entries are not trimmed, so "A, B" yields " B" with a leading space.
			set { searchFields = value.Split(','); }
		}

		public DataTable LastResults
		{
			get { return this.Page.Cache["SEARCHER_LASTRESULTS" + this.Page.Session.SessionID] as DataTable; }
			set { this.Page.Cache["SEARCHER_LASTRESULTS" + this.Page.Session.SessionID] = value; }
		}

		#endregion
	}
}

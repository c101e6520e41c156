/*
 * Renders admin-page HTML pieces as server controls: a counter summary table, the page header and
 * footer, and a sort and paging panel. ListData totals Processed, Blocked and Ignored values when
 * data binding runs, keeps the HTML in a builder and writes it under a heading at render time.
 * HeaderCtrl opens the page and its content container and renders two Menus instances, and
 * FooterCtrl closes that container and the page, so the two bracket the page body. ListSorter
 * restores its choices from a cookie named after the current page, raises its change event on
 * Update, and writes the choices back to that cookie.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;


namespace PellaLor.Enterprise.Administration.Controls
{
	/// <summary>
	/// Summary description for ListData
	/// </summary>
    [
        ParseChildrenAttribute(false)
    ]
    public class ListData : WebControl
    {
        /// <summary>
        /// Records which shape DataSource was given, so CreateBoundData knows whether to check
        /// columns and sort the rows, or to use the rows as they are.
        /// </summary>
        private enum DataSourceType
        {
            adDataTable,
            adDataRows
        }

        /// <summary>
        /// Column names read for each counter; an empty name makes the loop read column positions
        /// 0, 1 and 2 instead.
        /// </summary>
        private string dataProcessedField = "Processed";
        private string dataBlockedField = "Blocked";
        private string dataIgnoredField = "Ignored";

        private object dataSource;
        private DataSourceType type;

        /// <summary>
        /// Holds the finished table between OnDataBinding and Render; nothing clears it, so each
        /// binding appends another table after any earlier one.
        /// </summary>
        private System.Text.StringBuilder HtmlStringBuilder = new System.Text.StringBuilder();
        private string TitleString = "";
        private bool GenerateRatioBool = true;
        private bool GenerateTimeSavedBool = true;


        /// <summary>
        /// Accepts null, a DataTable or a DataRow array, and anything else throws
        /// ArgumentException. Null is stored as a table source, and CreateBoundData then writes
        /// nothing.
        /// </summary>
        public virtual object DataSource
        {
            get
            {
                return this.dataSource;
            }
            set
            {
                if (value == null || value is DataTable)
                {
                    this.dataSource = value;
                    this.type = DataSourceType.adDataTable;
                }
                else if (value == null || value is DataRow[])
                {
                    this.dataSource = value;
                    this.type = DataSourceType.adDataRows;
                }
                else
                {
                    throw new ArgumentException("DataSource must be assigned a DataTable");
                }
            }
        }

        public string Title
        {
            get
            {
                return this.TitleString;
            }
            set
            {
                this.TitleString = value;
            }
        }

        public string DataProcessField
        {
            get
            {
                return this.dataProcessedField;
            }
            set
            {
                dataProcessedField = value;
            }
        }

        public string DataBlockedField
        {
            get
            {
                return this.dataBlockedField;
            }
            set
            {
                dataBlockedField = value;
            }
        }

        public string DataIgnoredField
        {
            get
            {
                return this.dataIgnoredField;
            }
            set
            {
                dataIgnoredField = value;
            }
        }

        public bool CreateSPAMRatio
        {
            get
            {
                return this.GenerateRatioBool;
            }
            set
            {
                this.GenerateRatioBool = value;
            }
        }

        public bool CreateTimeSaved
        {
            get
            {
                return this.GenerateTimeSavedBool;
            }
            set
            {
                this.GenerateTimeSavedBool = value;
            }
        }


        /// <summary>
        /// Processed is counted as the largest value within each run of rows sharing a TimeStamp,
        /// summed over the runs, while Blocked and Ignored are plain sums over all rows. The ratio
        /// and time-saved rows are added only when their switches are on.
        /// </summary>
        private void CreateBoundData()
        {
            if (this.dataSource == null)
            {
                return;
            }


            this.HtmlStringBuilder.Append("");
            this.HtmlStringBuilder.Append("<table border=0 cellspacing=\"2\" width=\"100%\">");

            DataRow[] source;
            if (this.type == DataSourceType.adDataTable)
            {
                DataTable table = dataSource as DataTable;
                // Only a table source is checked for the three columns. An empty field name fails
                // this check, so the column-position fallback in the loop only takes effect for a
                // DataRow[] source.
                if (!table.Columns.Contains(this.dataProcessedField))
                {
                    throw new ArgumentException("DataTable does not contain the DataProcessedField", "DataProcessedField");
                }
                if (!table.Columns.Contains(this.dataBlockedField))
                {
                    throw new ArgumentException("DataTable does not contain the DataBlockedField", "DataBlockedField");
                }
                if (!table.Columns.Contains(this.dataIgnoredField))
                {
                    throw new ArgumentException("DataTable does not contain the DataIgnoredField", "DataIgnoredField");
                }
                // Selects every row ordered by TimeStamp, which the run grouping below depends on;
                // the table needs a TimeStamp column holding DateTime values, both for this sort
                // and for the casts in the loop.
                source = table.Select("", "TimeStamp ASC");
            }
            else
            {
                source = dataSource as DataRow[];
            }


            // Starting at DateTime.MinValue makes the first row open a new run, which adds the
            // still-zero LastTimeStampProcSum.
            DateTime LastTimeStamp = DateTime.MinValue;
            Int64 ProcSum = 0;
            Int64 BlockSum = 0;
            Int64 IgnSum = 0;
            Int64 LastTimeStampProcSum = 0;


            Int64 ValueTmpData;
            foreach (DataRow dr in source)
            {

                // Rows must arrive ordered by TimeStamp, since only the largest Processed value
                // within each run of equal TimeStamps is kept. A DataRow[] source is used in the
                // order given, so the caller must sort it; a table source is sorted above.
                if (LastTimeStamp != (DateTime)dr["TimeStamp"])
                {
                    LastTimeStamp = (DateTime)dr["TimeStamp"];
                    // A new TimeStamp closes the previous run, and its largest Processed value is
                    // added once. Example: rows (t1, 5), (t1, 7), (t2, 3) add 7 on the switch to
                    // t2 and 3 after the loop, so ProcSum is 10, not 15.
                    ProcSum = ProcSum + LastTimeStampProcSum;
                    LastTimeStampProcSum = 0;
                }

                //---Processed---
                ValueTmpData = 0;
                if (((this.dataProcessedField == "") ? dr[0] : dr[this.dataProcessedField]) != System.DBNull.Value)
                {
                    // An empty field name falls back to the column position: Processed is column
                    // 0, Blocked column 1 and Ignored column 2, in the DBNull check above too.
                    ValueTmpData = Convert.ToInt64((this.dataProcessedField == "") ? dr[0] : dr[this.dataProcessedField]);
                    // Keeps the maximum rather than adding, so each run contributes a single
                    // value, its largest.
                    if (ValueTmpData > LastTimeStampProcSum) { LastTimeStampProcSum = ValueTmpData; }
                }


                //---Blocked----
                if (((this.dataBlockedField == "") ? dr[1] : dr[this.dataBlockedField]) != System.DBNull.Value)
                {
                    ValueTmpData = Convert.ToInt64((this.dataBlockedField == "") ? dr[1] : dr[this.dataBlockedField]);
                    // DBNull cells are skipped, so they count as zero in every sum.
                    BlockSum = BlockSum + ValueTmpData;
                }

                //---Ignored---
                if (((this.dataIgnoredField == "") ? dr[2] : dr[this.dataIgnoredField]) != System.DBNull.Value)
                {
                    ValueTmpData = Convert.ToInt64((this.dataIgnoredField == "") ? dr[2] : dr[this.dataIgnoredField]);
                    IgnSum = IgnSum + ValueTmpData;
                }

            }

            // The loop only adds a run when the next one starts, so the final run is added here;
            // with no rows ProcSum stays 0.
            ProcSum = ProcSum + LastTimeStampProcSum;
            LastTimeStampProcSum = 0;

            this.HtmlStringBuilder.Append("<tr>");
            // Icon paths are resolved against the application root by ResolveUrl.
            this.HtmlStringBuilder.Append("<td width=\"26\"><img src=\"" + ResolveUrl("~/i/sp.gif") + "\" /></td>");
            this.HtmlStringBuilder.Append("<td class=\"h\" width=\"60\">&nbsp;Processed:</td>");
            this.HtmlStringBuilder.AppendFormat("<td align=\"right\">{0}&nbsp;</td>", ProcSum);
            this.HtmlStringBuilder.Append("</tr>");

            this.HtmlStringBuilder.Append("<tr>");
            this.HtmlStringBuilder.Append("<td width=\"26\"><img src=\"" + ResolveUrl("~/i/sb.gif") + "\" /></td>");
            this.HtmlStringBuilder.Append("<td class=\"h\">&nbsp;Blocked:</td>");
            this.HtmlStringBuilder.AppendFormat("<td align=\"right\">{0}&nbsp;</td>", BlockSum);
            this.HtmlStringBuilder.Append("</tr>");

            this.HtmlStringBuilder.Append("<tr>");
            this.HtmlStringBuilder.Append("<td width=\"26\"><img src=\"" + ResolveUrl("~/i/si.gif") + "\" /></td>");
            this.HtmlStringBuilder.Append("<td class=\"h\">&nbsp;Ignored:</td>");
            this.HtmlStringBuilder.AppendFormat("<td align=\"right\">{0}&nbsp;</td>", IgnSum);
            this.HtmlStringBuilder.Append("</tr>");

            if( this.CreateSPAMRatio == true )
            {
                this.HtmlStringBuilder.Append("<tr>");
                this.HtmlStringBuilder.Append("<td width=\"26\"><img src=\"" + ResolveUrl("~/i/sr.gif") + "\" /></td>");
                this.HtmlStringBuilder.Append("<td class=\"h\"><nobr>&nbsp;SPAM ratio:</nobr></td>");
                this.HtmlStringBuilder.Append("<td align=\"right\">");
                // With ProcSum at 0, the float division gives NaN when BlockSum is also 0, shown
                // as 0, or positive infinity when it is not, which the cap below turns into 100.
                float fr = ((float)BlockSum / (float)ProcSum) * 100;
                if (float.IsNaN(fr))
                {
                    this.HtmlStringBuilder.Append("0");
                }
                else
                {
                    if (fr > 100)
                    {
                        fr = 100;
                    }
                    else
                    {
                        // Convert.ToInt32 rounds to the nearest whole number with ties to even, so
                        // 12.5 shows as 12 and 13.5 as 14. Example: 30 blocked out of 200
                        // processed shows 15.
                        fr = Convert.ToInt32(fr);
                    }
                    this.HtmlStringBuilder.Append(fr.ToString());
                }
                this.HtmlStringBuilder.Append("&nbsp;%&nbsp;</td>");
                this.HtmlStringBuilder.Append("</tr>");
            }

            if (this.CreateTimeSaved == true)
            {
                this.HtmlStringBuilder.Append("<tr>");
                this.HtmlStringBuilder.Append("<td width=\"26\"><img src=\"" + ResolveUrl("~/i/st.gif") + "\" /></td>");
                this.HtmlStringBuilder.Append("<td class=\"h\">&nbsp;Time saved:</td>");
                this.HtmlStringBuilder.Append("<td align=\"right\">");

                // Each blocked item counts as 5 seconds, and the chain splits the total into
                // seconds, minutes, hours, 30-day months and 12-month years. Example: 1000 blocked
                // is 5000 s, which gives 20 s and leaves 83 min, then 23 min and leaves 1 h,
                // printed as "1 hour, 23 minutes, 20 seconds".
                Int64 fts = BlockSum *5;
                int fsec =Convert.ToInt32(fts % 60);fts=(fts-fsec)/60;
                int fmin=Convert.ToInt32(fts % 60);fts=(fts-fmin)/60;
                int fhrs=Convert.ToInt32(fts % 24);fts=(fts-fhrs)/24;
                int fday=Convert.ToInt32(fts % 30);fts=(fts-fday)/30;
                int fmon=Convert.ToInt32(fts % 12);fts=(fts-fmon)/12;
                Int64 fyr=fts;
           
                bool hasPrinted = false;

                if (fyr > 0)
                {
                    this.HtmlStringBuilder.AppendFormat("{0} year{1}, ",fyr,(fyr>1)?"s":"");
                    hasPrinted = true;
                }
          
                // Once a larger unit is printed, every smaller one is printed too, even at zero:
                // 720 blocked is 3600 s, printed as "1 hour, 0 minutes, 0 seconds".
                if (fmon > 0 || hasPrinted)
                {
                    this.HtmlStringBuilder.AppendFormat("{0} month{1}, ", fmon,(fmon!=1)?"s":"");
                    hasPrinted = true;
                }

                if (fday > 0 || hasPrinted)
                {
                    this.HtmlStringBuilder.AppendFormat("{0} day{1}, ", fday, (fday!=1)?"s":"");
                    hasPrinted = true;
                }

                if (fhrs > 0 || hasPrinted)
                {
                    this.HtmlStringBuilder.AppendFormat("{0} hour{1}, ", fhrs, (fhrs!=1)?"s":"");
                    hasPrinted = true;
                }

                if (fmin > 0 || hasPrinted)
                {   
                    this.HtmlStringBuilder.AppendFormat("{0} minute{1}, ",fmin,(fmin!=1)?"s":"");
                       hasPrinted = true;
                }

                // Seconds are written in every case, with "seconds" for any count, including 1.
                this.HtmlStringBuilder.AppendFormat("{0} seconds",fsec);
               
               
                this.HtmlStringBuilder.Append("&nbsp;</td>");
                this.HtmlStringBuilder.Append("</tr>");
            }

            this.HtmlStringBuilder.Append("</table>");
            this.HtmlStringBuilder.Append("");

        }


        /// <summary>
        /// Binding is the only step that fills the builder, so DataBind must reach this control
        /// before it renders, or only the heading is written.
        /// </summary>
        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
            this.CreateBoundData();
        }


        protected override void Render(HtmlTextWriter writer)
        {
            try
            {
                this.EnableViewState = false;
                if (this.Visible)
                {
                    // The heading is written even when binding produced no table.
                    writer.Write("<h2>{0}</h2>", Title);
                    writer.Write(HtmlStringBuilder.ToString());
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while writing are caught here. The column checks in
                // CreateBoundData throw during data binding, outside this block.
                writer.Write("Failed to generate ListData:<br />");
                writer.Write(ex.Message);
            }
        }
    }


    public class FooterCtrl : Control
    {

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("" +
                "<div id=\"f\"></div>" +
                "</div>" +
                "<div id=\"c\"><span class=\"b\">Be all you can be, be a PellaLor</span>" +
                "<p>Copyright &copy; <a href=\"http://www.vendor.example\" target=\"_blank\">PellaLor ApS</a> 2004" +
                "<br>All rights reserved.</p>" +
                "</div>" +
                "</body></html>");
        }

    }

    public class HeaderCtrl : Control
    {

        protected override void Render(HtmlTextWriter writer)
        {
            // Writes everything from the doctype to the open content container; the stylesheet
            // link is relative, so it resolves against the current page's folder.
            writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
            writer.WriteLine("<html><head>");
            writer.WriteLine("<title>PellaLor Exchange Module Administration</title>");
            writer.WriteLine("<link media=\"all\" href=\"css/base.css\" type=\"text/css\" rel=\"stylesheet\" />");
            writer.WriteLine("</head><body>");
            writer.WriteLine("<div id=\"pT\"><a href=\"default.aspx\"><div id=\"FpL\"></div></a>");
            writer.Write("<div id=\"TL\"><h1>PellaLor Exchange Module</h1><h2>Administration Module v");
            // Shows the executing assembly's version with all four parts.
            writer.Write(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            writer.WriteLine("</h2>");

            // The first Menus writes the top-level bar inside the title area. The second, after pC
            // is opened, writes the sub-menu of the current page, which is nothing when the page
            // is not listed as a sub-menu entry.
            Menus m = new Menus();
            m.SubMenus = false;
            m.RenderControl(writer);
            writer.WriteLine("</div></div><div id=\"pC\">");

            m = new Menus();
            m.SubMenus = true;
            m.RenderControl(writer);
        }

    }

	/// <summary>
	/// The child controls are created and added in the constructor and are rendered by hand in
	/// Render.
	/// </summary>
	public class ListSorter : WebControl
	{
        private Button btnUpdate;
        private DropDownList ddlFields;
        private DropDownList ddlCount;
        private DropDownList ddlDir;

        /// <summary>
        /// Filled from SortFields; each entry is either "value|text" or a plain name used as both.
        /// </summary>
        private string[] _sortFields;
        private ListSorterChanged listSorterChanged;
        private string _title = "Sort list";
        
        //--Clear that is -> default---
        private string _selectedSortField = "";
        /// <summary>
        /// Defaults used until a cookie or the dropdowns supply values.
        /// </summary>
        private int _selectedPageCount = 10;
        private string _selectedSortDirection = "ASC";
        //---------------

        public ListSorter()
        {
            this.btnUpdate = new Button();
            this.Controls.Add(btnUpdate);

            this.ddlFields = new DropDownList();
            this.Controls.Add(ddlFields);

            this.ddlCount = new DropDownList();
            this.Controls.Add(ddlCount);

            this.ddlDir = new DropDownList();
            this.Controls.Add(ddlDir);

            //---Cookies---
            string fileName = System.Web.HttpContext.Current.Request.Url.AbsolutePath;
            // The cookie name is the lower-cased last path segment, e.g. "/admin/Log.aspx" gives
            // "log.aspx"; btnUpdate_Click writes the same name, so each page keeps its own
            // settings.
            fileName = fileName.Substring(fileName.LastIndexOf("/")+1).ToLower();
            if (System.Web.HttpContext.Current.Request.Cookies[fileName] != null) {
                string dataValue = System.Web.HttpContext.Current.Request.Cookies[fileName].Value;
                // The cookie holds "count|field|direction". Each part sits in its own try, so a
                // non-numeric count keeps the default 10 while the later parts still load.
                string[] cookieDataValues = dataValue.Split('|');
                // An assignment expression yields the assigned cookie string, so the field
                // receives that string whatever the dropdown does with it.
                if (cookieDataValues.Length > 0) { try { this._selectedPageCount = Convert.ToInt32(this.ddlCount.SelectedValue = cookieDataValues[0]); } catch { } }
                if (cookieDataValues.Length > 1) { try { this._selectedSortField = this.ddlFields.SelectedValue = cookieDataValues[1]; } catch { } }
                if (cookieDataValues.Length > 2) { try { this._selectedSortDirection = this.ddlDir.SelectedValue = cookieDataValues[2]; } catch { } }
            }
        }

        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        /// <summary>
        /// The getter joins and the setter splits on commas; whitespace around plain entries is
        /// trimmed only when the dropdown is filled.
        /// </summary>
        public string SortFields
        {
            get
            {
                return string.Join(",",this._sortFields);
            }
            set
            {
                this._sortFields = value.Split(',');
            }
        }

        /// <summary>
        /// Gives -1 when "All" is selected; before any selection it falls back to the cookie count
        /// or 10.
        /// </summary>
        public int PageSize
        {
            get
            {
                if (this.ddlCount != null && this.ddlCount.SelectedValue != "")
                {
                    return Convert.ToInt32(this.ddlCount.SelectedValue);
                }
                else { return this._selectedPageCount; }
            }
        }

        /// <summary>
        /// Falls back from the dropdown selection to the cookie value, then to the value part of
        /// the first SortFields entry, e.g. "date|Date,from|Sender" gives "date".
        /// </summary>
        public string SortField
        {
            get
            {
                if (this.ddlFields != null && this.ddlFields.SelectedValue != "")
                {
                    return this.ddlFields.SelectedValue;
                }else { 
                    if (this._selectedSortField == "") { 
                        if (this._sortFields.Length > 0) {

                            if (this._sortFields[0].IndexOf("|") > -1) return this._sortFields[0].Split('|')[0];
                            else return this._sortFields[0];
                        }
                        else { return ""; }
                    } else { return this._selectedSortField; } 
                }
                

            }
        }

        public string SortDirection
        {
            get
            {
                if (this.ddlDir != null && this.ddlDir.SelectedValue != "")
                {
                    return this.ddlDir.SelectedValue;
                }
                else { return this._selectedSortDirection; }
            }
        }




        /// <summary>
        /// Add and remove are synchronized on this instance, so handlers added or removed at the
        /// same time are all kept.
        /// </summary>
        public event ListSorterChanged OnListSorterChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.listSorterChanged += value;

            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.listSorterChanged -= value;
            }
        }



        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.btnUpdate.Text = "Update";
            // The handler is attached in OnInit, before the postback click event is raised.
            this.btnUpdate.Click += new EventHandler(btnUpdate_Click);
        }


        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Items are added only on the first request; on postbacks the dropdowns rely on their
            // view state to keep their items and selection.
            if (!Page.IsPostBack)
            {
                this.ddlCount.Items.Add(new ListItem("10", "10"));
                this.ddlCount.Items.Add(new ListItem("20", "20"));
                this.ddlCount.Items.Add(new ListItem("30", "30"));
                this.ddlCount.Items.Add(new ListItem("40", "40"));
                this.ddlCount.Items.Add(new ListItem("50", "50"));
                this.ddlCount.Items.Add(new ListItem("All", "-1"));


                foreach (string selectdata in this._sortFields)
                {
                    if("" != selectdata.Trim())
                    {
                        // A "value|text" entry becomes ListItem(text, value); only the first two
                        // parts are used.
                        if (selectdata.IndexOf("|") > -1) { 
                
                        // value | text
                        this.ddlFields.Items.Add(new ListItem(selectdata.Split('|')[1], selectdata.Split('|')[0]));
                        
                        } else { this.ddlFields.Items.Add(new ListItem(selectdata.Trim(), selectdata.Trim())); }
                    }
                }
                // Without a cookie field, the first listed item becomes the selection.
                if (this._selectedSortField == "") { this._selectedSortField = ddlFields.Items.Count > 0 ? this.ddlFields.Items[0].Value : ""; }


                this.ddlDir.Items.Add(new ListItem("Ascending", "ASC"));
                this.ddlDir.Items.Add(new ListItem("Decending", "DESC"));

                // Setting SelectedValue to a value that is not in a list throws, and the catch
                // ends at the first failure, so a stale count from the cookie also leaves field
                // and direction unset here.
                try
                {
                    this.ddlCount.SelectedValue = this._selectedPageCount.ToString();
                    this.ddlFields.SelectedValue = this._selectedSortField;
                    this.ddlDir.SelectedValue = this._selectedSortDirection;
                }
                catch { }
            }
        }


        protected override void Render(HtmlTextWriter writer)
        {
            // The controls are written inside a table by hand, with no outer tag from base
            // rendering.
            writer.Write("<h2>" + this._title + "</h2>");
            writer.Write("<table border=\"0\" cellspacing=\"4\" cellpadding=\"4\" width=\"100%\">");
            writer.Write("<tr><td>Page entry count:</td><td>");
            this.ddlCount.RenderControl(writer);
            writer.Write("</td></tr>");
            writer.Write("<tr><td>Sort by:</td><td>");
            this.ddlFields.RenderControl(writer);
            writer.Write("</td></tr>");
            writer.Write("<tr><td>Sort direction:</td><td>");
            this.ddlDir.RenderControl(writer);
            writer.Write("</td></tr></table>");
            writer.Write("<div align=\"right\">");
            this.btnUpdate.RenderControl(writer);
            writer.Write("</div>");
        }

        /// <summary>
        /// Raises the change event with the posted choices and then saves them; "All" is passed as
        /// page size -1.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (this.listSorterChanged != null)
            {
                this.listSorterChanged(this, Convert.ToInt32(this.ddlCount.SelectedValue), this.ddlFields.SelectedValue, this.ddlDir.SelectedValue);
            }
            
            //---Cookies --
            string fileName = this.Page.Request.Url.AbsolutePath;
            fileName = fileName.Substring(fileName.LastIndexOf("/")+1).ToLower();
            // Uses the same "count|field|direction" layout that the constructor parses.
            string cData =ddlCount.SelectedValue + "|" + ddlFields.SelectedValue + "|" + ddlDir.SelectedValue;
            HttpCookie Mycookie = new HttpCookie(fileName,cData);
            // DateTime.MaxValue makes the cookie persistent rather than ending with the browser
            // session.
            Mycookie.Expires = DateTime.MaxValue;
            this.Page.Response.Cookies.Add(Mycookie);
        }
	}
}

/*
 * Builds and runs a web settings form that sets the community filter threshold. OnInit calls
 * InitializeComponent, which creates a group of preset radio buttons, a custom text box and their
 * table layout, and hooks the Load handler. On the first request, Load selects controls from the
 * stored settings. On a postback, it normalises the text box. The FilterSettings getter repeats
 * that normalisation and writes the result into the first row of the base DataSet's
 * "FilterTreshold" column. That is the column CommunityFilter.SetFilterSettings reads.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Filter
{
    /// <summary>
    /// Implements web administration settings page
    /// </summary>
    [ToolboxData("<{0}:CommunityFilterAdmin runat=server></{0}:CommunityFilterAdmin>")]
    public class CommunityFilterAdmin : BaseSPAMfilterWebAdmin
    {
        /// <summary>
        /// These controls are created only in InitializeComponent, so they are null until OnInit
        /// has run; the FilterSettings getter and Load handler both dereference them.
        /// </summary>
        private Table TblMain;
        private RadioButton RdoDisable;
        private RadioButton RdoVeryLow;
        private RadioButton RdoLow;
        private RadioButton RdoMedium;
        private RadioButton RdoHigh;
        private RadioButton RdoVeryHigh;
        private RadioButton RdoCustom;
        private TextBox TxtCustom;

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initializes a new instance of the CommunityFilterAdmin class
        /// </summary>
        /// <param name="filterSettings">Dataset containing the filter settings</param>
        public CommunityFilterAdmin(DataSet filterSettings): base(filterSettings) 
        {
        }
    
        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns a representation of the filter settings as defined by the admin module
        /// interface.
        /// </summary>
        public override DataSet FilterSettings 
        {
            // The getter has a side effect: it rewrites TxtCustom.Text to the chosen preset's
            // value, or to a clamped or default custom value, before reading it back.
            get
            {
                // Update custom field
                if (this.RdoDisable.Checked) this.TxtCustom.Text = "0";
                else if (this.RdoVeryLow.Checked) this.TxtCustom.Text = "20";
                else if (this.RdoLow.Checked) this.TxtCustom.Text = "40";
                else if (this.RdoMedium.Checked) this.TxtCustom.Text = "50";
                else if (this.RdoHigh.Checked) this.TxtCustom.Text = "60";
                else if (this.RdoVeryHigh.Checked) this.TxtCustom.Text = "80";

                // The same normalisation as in the postback branch of CommunityFilterAdmin_Load; the
                // two must stay in step.
                int value;
                // Clamping applies only to the text. For example, "-5" becomes "0", "150" becomes
                // "99", and "abc" fails to parse and becomes "50". The value is then re-read from
                // the text further down.
                try
                {
                    value = Convert.ToInt32(this.TxtCustom.Text);
                    // Checks imposed by GUI...
                    if (value < 0) this.TxtCustom.Text = "0";
                    else if (value > 99) this.TxtCustom.Text = "99";
                }
                catch
                { // Use default setting
                    this.TxtCustom.Text = "50";
                }

                // When the base DataSet has no tables, the getter creates the single Int32 column
                // that the filter's settings code expects.
                if (base.FilterSettings.Tables.Count == 0)
                {
                    DataTable filterData = new DataTable();
                    filterData.BeginInit();
                    filterData.Columns.Add(new DataColumn("FilterTreshold", typeof(Int32))); // Filter threshold
                    filterData.EndInit();
                    base.FilterSettings.Tables.Add(filterData);
                }

                DataRow row = null;
                // A missing row is added with the default 50 and accepted; the assignment below
                // then overwrites it, so the row ends up modified.
                if (base.FilterSettings.Tables[0].Rows.Count == 0)
                {
                    row = base.FilterSettings.Tables[0].NewRow();
                    row["FilterTreshold"] = 50; // Default value
                    base.FilterSettings.Tables[0].BeginLoadData();
                    base.FilterSettings.Tables[0].Rows.Add(row);
                    base.FilterSettings.Tables[0].EndLoadData();
                    base.FilterSettings.Tables[0].AcceptChanges();
                }
                else
                {
                    row = base.FilterSettings.Tables[0].Rows[0];
                }
                // After the normalisation above, the text is always an integer from 0 to 99, so
                // this parse cannot fail.
                row["FilterTreshold"] = Convert.ToInt32(this.TxtCustom.Text);
                return base.FilterSettings;
            }
        }//get

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Renders the UI components
        /// </summary>
        /// <param name="output">Text writer</param>
        protected override void Render(HtmlTextWriter output) 
        {
            // Only the child controls are written; this control emits no wrapping tag of its own.
            foreach (Control child in Controls) 
            {
                child.RenderControl(output);
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initialize component
        /// </summary>
        protected override void OnInit(EventArgs e) 
        {
            // The controls must exist and the Load handler must be attached before base.OnInit and
            // the later Load event run.
            InitializeComponent();
            base.OnInit(e);
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() 
        {    
            this.Load += new System.EventHandler(this.CommunityFilterAdmin_Load);

            this.TblMain = new Table();
            this.RdoCustom = new RadioButton();
            this.RdoCustom.GroupName = "Thresholds";
            this.RdoCustom.Text = "Custom";
            this.RdoDisable = new RadioButton();
            this.RdoDisable.GroupName = "Thresholds";
            this.RdoDisable.Text = "Disable";
            this.RdoHigh = new RadioButton();
            this.RdoHigh.GroupName = "Thresholds";
            this.RdoHigh.Text = "High";
            this.RdoLow = new RadioButton();
            this.RdoLow.GroupName = "Thresholds";
            this.RdoLow.Text = "Low";
            this.RdoMedium = new RadioButton();
            this.RdoMedium.GroupName = "Thresholds";
            this.RdoMedium.Text = "Medium";
            this.RdoVeryHigh = new RadioButton();
            this.RdoVeryHigh.GroupName = "Thresholds";
            this.RdoVeryHigh.Text = "Very high";
            this.RdoVeryLow = new RadioButton();
            this.RdoVeryLow.GroupName = "Thresholds";
            this.RdoVeryLow.Text = "Very low";
            this.TxtCustom = new TextBox();
            this.TxtCustom.MaxLength = 2;
            this.TxtCustom.Width = 60;

            // Control layout
            LiteralControl litControl = new LiteralControl("<p>");
            this.Controls.Add(litControl);
            litControl = new LiteralControl("<b>Filter threshold</b><br>Set the community filter threshold for when a message is considered a spam message. The higher you set the threshold the more votes is required to mark a message as spam.<br /><br />");
            this.Controls.Add(litControl);

            TblMain.CellPadding = 2;
            TblMain.CellSpacing = 2;
            TblMain.BorderWidth = 0;
            TableRow tr = new TableRow();
            TableCell tc = new TableCell();
            tc.Wrap = false;
            tc.ColumnSpan = 2;
            tc.Controls.Add(this.RdoDisable);
            tc.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Community filter is disabled - no spam is blocked"));
            tr.Cells.Add(tc);
            TblMain.Rows.Add(tr);

            tr = new TableRow();
            tc = new TableCell();
            tc.Controls.Add(this.RdoVeryLow);
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Controls.Add(this.RdoLow);
            tr.Cells.Add(tc);
            TblMain.Rows.Add(tr);

            tr = new TableRow();
            tc = new TableCell();
            tc.Wrap = false;
            tc.ColumnSpan = 2;
            tc.Controls.Add(RdoMedium);
            tc.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Medium is the most common setting."));
            tr.Cells.Add(tc);
            TblMain.Rows.Add(tr);

            tr = new TableRow();
            tc = new TableCell();
            tc.Controls.Add(this.RdoHigh);
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Controls.Add(this.RdoVeryHigh);
            tr.Cells.Add(tc);
            TblMain.Rows.Add(tr);

            tr = new TableRow();
            tc = new TableCell();
            tc.Wrap = false;
            tc.ColumnSpan = 2;
            tc.Controls.Add(this.RdoCustom);
            tc.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
            tc.Controls.Add(this.TxtCustom);
            tc.Controls.Add(new LiteralControl("&nbsp;-&nbsp;Enter a threshold setting between 0 and 99"));
            tr.Cells.Add(tc);
            TblMain.Rows.Add(tr);

            this.Controls.Add(TblMain);

            litControl = new LiteralControl("</p>");
            this.Controls.Add(litControl);
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// UI data binding
        /// </summary>
        private void CommunityFilterAdmin_Load(object sender, System.EventArgs e)
        {
            // Update form values if not postback
            if (!this.Page.IsPostBack)
            {
                // Only the first request fills the form from stored settings. On postbacks,
                // ASP.NET restores the controls from the posted data instead.
                if (base.FilterSettings != null && base.FilterSettings.Tables.Count > 0 &&
                    base.FilterSettings.Tables[0].Rows.Count > 0)
                {
                    DataRow data = base.FilterSettings.Tables[0].Rows[0];
                    if (data.IsNull("FilterTreshold") == false)
                    {
                        int threshold = (int)data["FilterTreshold"];
                        // Only the six preset values map to their buttons; any other stored value,
                        // such as 35, selects Custom. The text box is set to the number in every
                        // case.
                        switch (threshold)
                        {
                            case 0:
                                this.RdoDisable.Checked = true;
                                break;
                            case 20:
                                this.RdoVeryLow.Checked = true;
                                break;
                            case 40:
                                this.RdoLow.Checked = true;
                                break;
                            case 50:
                                this.RdoMedium.Checked = true;
                                break;
                            case 60:
                                this.RdoHigh.Checked = true;
                                break;
                            case 80:
                                this.RdoVeryHigh.Checked = true;
                                break;
                            default:
                                this.RdoCustom.Checked = true;
                                break;
                        }
                        this.TxtCustom.Text = threshold.ToString();
                    }
                }
            }
            else // Update form if postback
            {
                // Update custom field
                if (this.RdoDisable.Checked) this.TxtCustom.Text = "0";
                else if (this.RdoVeryLow.Checked) this.TxtCustom.Text = "20";
                else if (this.RdoLow.Checked) this.TxtCustom.Text = "40";
                else if (this.RdoMedium.Checked) this.TxtCustom.Text = "50";
                else if (this.RdoHigh.Checked) this.TxtCustom.Text = "60";
                else if (this.RdoVeryHigh.Checked) this.TxtCustom.Text = "80";

                // The same preset mapping and 0 to 99 clamping as in the FilterSettings getter, so
                // the form shows the value that will be saved.
                int value;
                try
                {
                    value = Convert.ToInt32(this.TxtCustom.Text);
                    // Checks imposed by GUI...
                    if (value < 0) this.TxtCustom.Text = "0";
                    else if (value > 99) this.TxtCustom.Text = "99";
                }
                catch
                { // Use default setting
                    this.TxtCustom.Text = "50";
                }
            }
        }//CommunityFilterAdmin_Load
    }
}

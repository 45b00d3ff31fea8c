/*
 * Builds a statistics report page from an XML report definition: Page_Load loads the shared
 * palette settings and the chosen report file, then walks each section and turns every pie, bar,
 * grid or label child into a table row filled by running that child's SQL query. Query text and
 * summary text pass through getQuery and formatSummary, which fill placeholders from the hidden
 * start and end date fields and the optional starting-point document, so those values must be set
 * before the sections render. OnInit adds the print and date icons; Page_Load then adds the
 * starting-point icon, a jump list of item anchors and the dates for client script. In print mode
 * the report content moves into a separate placeholder and the main panel is hidden.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.ApplicationBlocks.Data;
using umbraco.BasePages;
using umbraco.cms.businesslogic.web;
using System.Xml;
using umbraco;
using System.Collections;
using System.IO;

namespace umbracoStat {
	public class drawStat : umbraco.BasePages.UmbracoEnsuredPage {
		
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolderStat;
		protected umbraco.uicontrols.UmbracoPanel Panel1;
		/// <summary>
		/// Not bound from markup; Page_Load creates it through the panel menu and fills it with one
		/// jump entry per distinct item header.
		/// </summary>
		private System.Web.UI.WebControls.DropDownList areas;
		protected System.Web.UI.WebControls.Literal bodyAttributes;
		/// <summary>
		/// Hidden fields holding the report span; when both are empty the default window of
		/// _datediff days ending now applies everywhere.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden startDate;
		protected System.Web.UI.HtmlControls.HtmlInputHidden endDate;
		/// <summary>
		/// Receive the span as year, zero-based month and day for client script.
		/// </summary>
		protected System.Web.UI.WebControls.Literal jsStartDate;
		protected System.Web.UI.WebControls.Literal jsEndDate;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolderPrint;
		protected System.Web.UI.WebControls.PlaceHolder master;

		/// <summary>
		/// Default window length in days, used by getQuery, formatSummary and the date pickers
		/// whenever a date is missing.
		/// </summary>
		int _datediff = 7;
		/// <summary>
		/// Report name without extension; a configFile request value replaces it, and getReportPath
		/// resolves it to reports/&lt;name&gt;.xml.
		/// </summary>
		string _configFile = "quickSummary";
		XmlDocument _settings = new XmlDocument();
		bool _pickPage = false;
		/// <summary>
		/// Stays -1 unless the report enables a starting point; getQuery substitutes it either way.
		/// </summary>
		int _startingPoint = -1;
		string _startingPointTitle = "";
		/// <summary>
		/// Keyed by item header with spaces removed, which is also the anchor name each run method
		/// writes; being a SortedList, the jump menu lists keys in sorted order rather than report
		/// order.
		/// </summary>
		SortedList _areas = new SortedList();

		private void Page_Load(object sender, System.EventArgs e) {

			// Load settings xml
			_settings.Load(Server.MapPath("statConfig.xml"));

			// Load config file
			if (Request["configFile"] != null)
				_configFile = Request["configFile"];

			// getReportPath throws a 404 HttpException when the name resolves outside the reports
			// folder.
			XmlDocument itemDoc = new XmlDocument();
			itemDoc.Load(getReportPath(_configFile));

			// The print dates must be copied into the hidden fields before getQuery and
			// formatSummary read them below.
			if ( helper.Request("printStartDate") != "" )
				startDate.Value = helper.Request("printStartDate");
			if ( helper.Request("printEndDate") != "" )
				endDate.Value = helper.Request("printEndDate");

			// Set staring point if this feature is applied
			if (itemDoc.DocumentElement.Attributes.GetNamedItem("enableStartingPoint") != null && itemDoc.DocumentElement.Attributes.GetNamedItem("enableStartingPoint").Value == "true") {
				_pickPage = true;
				Document startingPoint;
				// With no startingPoint value the first root document is used; otherwise the value
				// is parsed with int.Parse, so a non-numeric value throws.
				if (helper.Request("startingPoint") == "")
					startingPoint = Document.GetRootDocuments()[0];
				else
					startingPoint = new Document(int.Parse(helper.Request("startingPoint")));

				_startingPoint = startingPoint.Id;
				_startingPointTitle = startingPoint.Text;
			}

			// Go thru sections for report
			foreach (XmlNode section in itemDoc.DocumentElement.SelectNodes("/stat/section")) {

				// Add ref to javascript header
				PlaceHolderStat.Controls.Add(new LiteralControl("<h3>" + formatSummary(section.Attributes.GetNamedItem("header").Value) + "</h3><p class=\"guiDialogTiny\">" + formatSummary(xmlHelper.GetNodeValue(section.SelectSingleNode("./summary"))) + "</p>" +
					"<table class=\"statSection\">"));

				// Add data from each child node
				foreach (XmlNode item in section.ChildNodes) {

					// Items without a header get no jump entry; repeated headers are added once,
					// e.g. "Top Pages" becomes key and anchor "TopPages".
					if (xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) != "" && !_areas.ContainsKey(xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", "")))
						_areas.Add(xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", ""), xmlHelper.GetNodeValue(item.SelectSingleNode("./header")));

					// The section's summary element is also a child node, and it and any other
					// unknown element names fall through and render nothing.
					switch (item.Name) {
						case "pie":
							PlaceHolderStat.Controls.Add(runPie(item));
							break;
						case "bar":
							PlaceHolderStat.Controls.Add(runBar(item));
							break;
						case "grid":
							PlaceHolderStat.Controls.Add(runGrid(item));
							break;
						case "label":
							PlaceHolderStat.Controls.Add(runLabel(item));
							break;
					}
				}


				// End of section
				PlaceHolderStat.Controls.Add(new LiteralControl("</table>"));
			}

				// Rearranging output if print mode or not
				if (helper.Request("print") != "") {
					// Hide all panels
					master.Visible = false;

					// Print mode, add controls to a siplified panel
					PlaceHolderPrint.Controls.Add(PlaceHolderStat);
				} else {
					// Append javascript to resize function
					bodyAttributes.Text = "onLoad=\"resizePanel('Panel1',true);\" onResize=\"resizePanel('Panel1',true);\"";
				}

				// Add pagepickerthingie
				if (_pickPage) {
					// The starting-point icon appears only for reports that enable the feature.
					Panel1.Menu.InsertSplitter();
					umbraco.uicontrols.MenuIconI mi = Panel1.Menu.NewIcon();
					mi.ImageURL = this.UmbracoPath + "/plugins/stat/images/domain.gif";
					mi.AltText = "Change page starting point";
					mi.OnClickCommand = "changeStartingPoint();";
				}

				// Add area jump menu
				Panel1.Menu.InsertSplitter();
				areas = Panel1.Menu.NewDropDownList();
				areas.DataSource = _areas;
				areas.Attributes.Add("style", "margin-bottom:6px; font-size: 10px; width: 120px;");
				// Selecting an entry jumps to the anchor named by its value; the first entry's
				// value is "top".
				areas.Attributes.Add("onChange", "document.location.href = '#' + this[this.selectedIndex].value;");

				// Create two blank icons for spacing
				umbraco.uicontrols.MenuIconI mi2 = Panel1.Menu.NewIcon();
				mi2.ImageURL = this.UmbracoPath + "/images/nada.gif";
				mi2 = Panel1.Menu.NewIcon();
				mi2.ImageURL = this.UmbracoPath + "/images/nada.gif";

				// Insert date pickers
				DateTime startDateTime;
				DateTime endDateTime;

				// A missing start defaults to now minus _datediff days and a missing end to now,
				// matching formatSummary.
				if (startDate.Value != "")
					startDateTime = DateTime.Parse(startDate.Value);
				else
					startDateTime = DateTime.Now.Subtract(new TimeSpan(this._datediff, 0, 0, 0, 0));
				if (endDate.Value != "")
					endDateTime = DateTime.Parse(endDate.Value);
				else
					endDateTime = DateTime.Now;

				// JavaScript Date months are zero-based, so March gives 2; a fifth day gives "05".
				jsStartDate.Text = startDateTime.ToString("yyyy") + "," + (startDateTime.Month-1).ToString() + "," + startDateTime.ToString("dd");
				jsEndDate.Text = endDateTime.ToString("yyyy") + "," + (endDateTime.Month-1).ToString() + "," + endDateTime.ToString("dd");

			// populate areas selector
			areas.Items.Add(new ListItem("Choose sub reports...", "top"));
			// The placeholder entry goes first, then the collected headers in key order.
			foreach (DictionaryEntry area in _areas)
				areas.Items.Add(new ListItem(area.Value.ToString(), area.Key.ToString()));

		}

		/// <summary>
		/// Writes the header row with its anchor, then reads column 0 as the slice label and column
		/// 1 as its value. Values build a drawPie.aspx query such as items=item0:3|item1:5| for
		/// rows (A,3),(B,5), while labels go into a legend whose swatch colour comes from
		/// getPieColor with the same index, so legend and slices line up.
		/// </summary>
		private Control runPie(XmlNode item) {
			
			PlaceHolder ph = new PlaceHolder();

			ph.Controls.Add(new LiteralControl("<tr><th><a name=\"" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", "") + "\"></a>" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + ":</th><td>"));

			// generate xml to stream in to the picture
			SqlDataReader dr = SqlHelper.ExecuteReader(GlobalSettings.DbDSN, CommandType.Text, this.getQuery(item));

			string imageUrl = "drawPie.aspx?items=";
			string lables = "<div class=\"legend\"><span class=\"legendHeader\">Legend:<br/></span>";
			int itemCounter = 0;

			while (dr.Read()) {

				imageUrl += "item" + itemCounter.ToString() + ":" + dr[1].ToString() + "|";
				lables += "<p><img src=\"../../images/nada.gif\" style=\"background-color: #" + getPieColor(itemCounter) + ";\" alt=\"\"/> " + HttpUtility.HtmlEncode(dr[0].ToString()) + " (" + HttpUtility.HtmlEncode(dr[1].ToString()) + ")</p>";
				itemCounter++;

			}

			lables += "</div>";

			// The reader is closed only after every row has been consumed.
			dr.Close();

			ph.Controls.Add(new LiteralControl(
				lables +
				"<img src=\"" + imageUrl + "\" alt=\"Pie chart for " + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + "\" height=\"190\" width=\"310\"/></td></tr>"));

			return ph;

		}

		/// <summary>
		/// Renders the single value returned by the item's query, HTML-encoded, as one table row.
		/// </summary>
		private Control runLabel(XmlNode item) {

			LiteralControl ltc = new LiteralControl();
			ltc.Text = "<tr><th><a name=\"" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", "") + "\"></a>" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + ":</th><td>";

			ltc.Text += HttpUtility.HtmlEncode(SqlHelper.ExecuteScalar(GlobalSettings.DbDSN, CommandType.Text, this.getQuery(item)).ToString()) + "</td></tr>";

			return ltc;

		}

		private Control runGrid(XmlNode item) {
			
			PlaceHolder ph = new PlaceHolder();
			ph.Controls.Add(new LiteralControl("<tr><th><a name=\"" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", "") + "\"></a>" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + ":<br/><img src=\"../../images/nada.gif\" style=\"width: 150px; height: 1px;\"/></th><td>"));
			DataGrid dg = new DataGrid();

			SqlDataReader dr = SqlHelper.ExecuteReader(GlobalSettings.DbDSN, CommandType.Text, this.getQuery(item));
			dg.DataSource = dr;
			dg.CssClass = "statGrid";
			dg.AlternatingItemStyle.CssClass = "statGridItemAlt";
			dg.ItemStyle.CssClass = "statGridItem";
			dg.HeaderStyle.CssClass = "statGridHeader";
			dg.ItemDataBound += delegate(object sender, DataGridItemEventArgs e) {
				// Only data rows are encoded, not the header; "&nbsp;" is skipped because the grid
				// writes it for empty cells and encoding would show it as text.
				if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
					foreach (TableCell cell in e.Item.Cells)
						if (cell.Text != "&nbsp;")
							cell.Text = HttpUtility.HtmlEncode(cell.Text);
			};
			// DataBind consumes the forward-only reader, so it must run before Close.
			dg.DataBind();
			dr.Close();

			ph.Controls.Add(dg);
			ph.Controls.Add( new LiteralControl("</td></tr>") );

			return ph;
			
		}

		/// <summary>
		/// Builds a drawBar.aspx query of label:value pairs separated by '|', e.g. rows
		/// (Mon,4),(Tue,6) give items=Mon:4|Tue:6|.
		/// </summary>
		private Control runBar(XmlNode item) {
			PlaceHolder ph = new PlaceHolder();
			ph.Controls.Add(new LiteralControl("<tr><th><a name=\"" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")).Replace(" ", "") + "\"></a>" + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + ":</th><td>"));
			// generate xml to stream in to the picture
			SqlDataReader dr = SqlHelper.ExecuteReader(GlobalSettings.DbDSN, CommandType.Text, this.getQuery(item));

			string imageUrl = "drawBar.aspx?items=";
			while (dr.Read()) {
				// Both parts are URL-encoded so a ':' or '|' inside a label stays distinct from
				// the separators.
				imageUrl += HttpUtility.UrlEncode(dr[0].ToString()) + ":" + HttpUtility.UrlEncode(dr[1].ToString()) + "|";
			}
			dr.Close();

			ph.Controls.Add(new LiteralControl("<img src=\"" + imageUrl + "\" alt=\"Bar chart for " + xmlHelper.GetNodeValue(item.SelectSingleNode("./header")) + "\" height=\"230\"/></td></tr>"));

			return ph;

		}

		/// <summary>
		/// Fills the item's query template. With both dates empty %DATEDIFF% becomes a datediff(dd,
		/// sessionStart, getdate()) &lt;= 7 test for the default window; otherwise a BETWEEN on
		/// sessionStart with single quotes doubled.
		/// </summary>
		private string getQuery(XmlNode item) {

			// Handle datespan
			string datediff = "";
			if (startDate.Value == "" && endDate.Value == "")
				datediff = " datediff(dd, sessionStart, getdate()) <= " + this._datediff + " ";
			else
				datediff = " sessionStart BETWEEN '" + startDate.Value.Replace("'", "''") + "' and '" + endDate.Value.Replace("'", "''") + "'";

			// %STARTINGPOINT% becomes the chosen document id, or -1 when the feature is off.
			return xmlHelper.GetNodeValue(item.SelectSingleNode("./query")).Replace("%DATEDIFF%", datediff).Replace("%STARTINGPOINT%", _startingPoint.ToString());
		
		}

		/// <summary>
		/// Resolves the name under the reports folder and rejects any result outside it, e.g.
		/// "quickSummary" gives reports/quickSummary.xml while "../x" throws a 404.
		/// </summary>
		private string getReportPath(string configFile) {
			string reportsDir = Path.GetFullPath(Server.MapPath("./reports/"));
			// The trailing separator keeps a sibling folder whose name merely starts with
			// "reports" from passing the prefix test.
			if (!reportsDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				reportsDir += Path.DirectorySeparatorChar;
			string reportPath = Path.GetFullPath(Path.Combine(reportsDir, configFile + ".xml"));
			if (!reportPath.StartsWith(reportsDir, StringComparison.OrdinalIgnoreCase))
				throw new HttpException(404, "Report not found");
			return reportPath;
		}

		/// <summary>
		/// Picks the pie colour by wrapping the index over the palette entries, e.g. with five
		/// colours index 7 uses entry 2.
		/// </summary>
		private string getPieColor(int count) {

			XmlNode n = _settings.SelectSingleNode("/statConfig/palette/pie");
			try {
				return n.ChildNodes[count % n.ChildNodes.Count].FirstChild.Value;
			} catch {
				return "FF0000";
			}

		}

		/// <summary>
		/// Replaces %REPORTPERIOD% with the date span shown and %STARTINGPOINTTITLE% with the
		/// encoded document title; a missing single date uses the same default as Page_Load.
		/// </summary>
		private string formatSummary(string summary) {
			string span = "";

			if (startDate.Value == "" && endDate.Value == "")
				span = "Report Period: " + System.DateTime.Now.Subtract(new TimeSpan(this._datediff, 0, 0, 0)).ToShortDateString() + " to " +System.DateTime.Now.ToShortDateString();
			else
				span = "Report Period: " + (startDate.Value != "" ? System.DateTime.Parse(startDate.Value) : System.DateTime.Now.Subtract(new TimeSpan(this._datediff, 0, 0, 0))).ToShortDateString() + " to " + (endDate.Value != "" ? System.DateTime.Parse(endDate.Value) : System.DateTime.Now).ToShortDateString();

			return summary.Replace("%STARTINGPOINTTITLE%", HttpUtility.HtmlEncode(_startingPointTitle)).Replace("%REPORTPERIOD%", span);
		}

		/// <summary>
		/// Adds the print and date icons before Page_Load runs, so they come first in the menu;
		/// hasMenu is set before any icon is created.
		/// </summary>
		override protected void OnInit(EventArgs e) {
			InitializeComponent();

			base.OnInit(e);
			Panel1.hasMenu = true;
			umbraco.uicontrols.MenuIconI mi = Panel1.Menu.NewIcon();
			mi.ImageURL = this.UmbracoPath + "/plugins/stat/images/print.gif";
			mi.OnClickCommand = "doPrint();";
			mi.AltText = "Print Report";
			Panel1.Menu.InsertSplitter();
			umbraco.uicontrols.MenuIconI mi2 = Panel1.Menu.NewIcon();
			mi2.ImageURL = this.UmbracoPath + "/plugins/stat/images/datePicker.png";
			mi2.AltText = "Change dates for report";
			mi2.OnClickCommand = "changeDates()";

		}

		private void InitializeComponent() {
			this.Load += new System.EventHandler(this.Page_Load);

		}

	}
}

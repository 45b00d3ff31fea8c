// Tests for each job: the Helper queries in-process against the SQL Server stand-in, the pages,
// the tree and the installer over HTTP (run.sh test starts both). Prints passed and failed counts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.Data;
using umbraco.cms.businesslogic.web;
using umbracoStat.Businesslogic;

/// <summary>
/// Main runs every check in order. Each check is a lambda handed to Test, so a failure is counted
/// and printed and the run goes on, and the process exits with 0 only when none failed.
/// </summary>
class Tests {
	/// <summary>
	/// Taken from the first argument and put before every request path. The paths begin with '/',
	/// so this is the server root without a trailing slash.
	/// </summary>
	static string Base;
	static int passed, failed;
	/// <summary>
	/// Captured once at start, so every date window and expected period text is computed from the
	/// same instant.
	/// </summary>
	static DateTime Now = DateTime.Now;

	/// <summary>
	/// Catches any exception, including a failed Expect, so its message becomes the FAIL line.
	/// </summary>
	static void Test(string name, Action body) {
		try {
			body();
			passed++;
			Console.WriteLine("PASS " + name);
		} catch (Exception e) {
			failed++;
			Console.WriteLine("FAIL " + name + ": " + e.Message);
		}
	}

	static void Expect(bool ok, string what) {
		if (!ok)
			throw new Exception(what);
	}

	static void Has(string text, string part) {
		Expect(text.Contains(part), "missing " + part);
	}

	// Ranks, ids, hits and names of a GetMostPopular result, as "1:1050:9:Home|...".
	static string Ranked(SortedList items) {
		// SortedList keys come out ascending, so the ranks print in order. For example, rank 1
		// holding id 1050 with 9 hits named Home gives "1:1050:9:Home".
		return string.Join("|", items.Keys.Cast<int>().Select(k => { StatItem s = (StatItem)items[k]; return k + ":" + s.Id + ":" + s.Hits + ":" + s.Name; }));
	}

	/// <summary>
	/// A WebException that carries a response is unwrapped, so 404 and 500 answers come back for
	/// the caller to check. Errors with no response, such as a refused connection, still throw. The
	/// form is sent as ASCII, so callers must escape it themselves.
	/// </summary>
	static HttpWebResponse Request(string path, string userAgent = null, string form = null) {
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
		if (userAgent != null)
			req.UserAgent = userAgent;
		if (form != null) {
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			byte[] body = Encoding.ASCII.GetBytes(form);
			req.GetRequestStream().Write(body, 0, body.Length);
		}
		try {
			return (HttpWebResponse)req.GetResponse();
		} catch (WebException e) when (e.Response != null) {
			return (HttpWebResponse)e.Response;
		}
	}

	static string Page(string path, string form = null) {
		using (HttpWebResponse res = Request(path, null, form)) {
			Expect(res.StatusCode == HttpStatusCode.OK, path + " answered " + (int)res.StatusCode);
			return new StreamReader(res.GetResponseStream()).ReadToEnd();
		}
	}

	/// <summary>
	/// The content type must match exactly, e.g. "image/png". The body is copied into a
	/// MemoryStream that is never disposed, because a Bitmap needs its stream kept open for its
	/// lifetime and the response stream is closed on return.
	/// </summary>
	static Bitmap Image(string path, string contentType, string userAgent = null) {
		using (HttpWebResponse res = Request(path, userAgent)) {
			Expect(res.StatusCode == HttpStatusCode.OK && res.ContentType == contentType, path + " answered " + res.ContentType);
			MemoryStream ms = new MemoryStream();
			res.GetResponseStream().CopyTo(ms);
			return new Bitmap(ms);
		}
	}

	// How many colours cover at least 300 pixels, and how many pixels two images differ in.
	static int Colours(Bitmap b) {
		// Counts are keyed by the ARGB value, so two pixels count as one colour only when alpha
		// matches too.
		Dictionary<int, int> counts = new Dictionary<int, int>();
		for (int x = 0; x < b.Width; x++)
			for (int y = 0; y < b.Height; y++) {
				int c = b.GetPixel(x, y).ToArgb();
				counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;
			}
		// One less than the number of colours reaching 300 pixels. A plain background plus three
		// large slices gives 3, while small runs such as edge or text pixels are not counted.
		return counts.Values.Count(n => n >= 300) - 1;
	}

	static int Differ(Bitmap a, Bitmap b) {
		// Walks a's size and reads the same points from b, so b must be at least as large.
		// Otherwise GetPixel throws, and Test reports that as a failure.
		int n = 0;
		for (int x = 0; x < a.Width; x++)
			for (int y = 0; y < a.Height; y++)
				if (a.GetPixel(x, y) != b.GetPixel(x, y))
					n++;
		return n;
	}

	static string Period(DateTime start, DateTime end) {
		// Uses the test machine's short date format, so it matches the page only when the server
		// formats dates in the same culture.
		return "Report Period: " + start.ToShortDateString() + " to " + end.ToShortDateString();
	}

	static int Main(string[] args) {
		Base = args[0];
		DateTime week = Now.AddDays(-7), month = Now.AddDays(-30);

		// Most-popular-pages queries (human sessions only, between the dates, ranked by views).
		Test("GetMostPopular ranks the site's top pages", () =>
			Expect(Ranked(Helper.GetMostPopular(5, week, Now)) == "1:1050:9:Home|2:1072:7:Story A|3:1070:6:News|4:1091:5:Tools & Toys|5:1060:4:About", Ranked(Helper.GetMostPopular(5, week, Now))));
		Test("GetMostPopular filters by dates, robots, document types and place", () => {
			string all = Ranked(Helper.GetMostPopular(10, month, Now));
			Expect(all.StartsWith("1:1073:17:Story B|2:1050:9:Home") && all.EndsWith("8:1080:1:Contact"), all);
			Expect(Ranked(Helper.GetMostPopular(new[] { 1046 }, 10, week, Now)) == "1:1072:7:Story A|2:1073:2:Story B", "by types");
			// With false, only pages directly under 1050 count.
			Expect(Ranked(Helper.GetMostPopular(new[] { 1045, 1046 }, 1050, false, 10, week, Now)) == "1:1070:6:News|2:1060:4:About|3:1080:1:Contact", "direct");
			// With true, Story A and Story B, found under News (1070) by the next check, are added
			// to the direct children.
			Expect(Ranked(Helper.GetMostPopular(new[] { 1045, 1046 }, 1050, true, 10, week, Now)) == "1:1072:7:Story A|2:1070:6:News|3:1060:4:About|4:1073:2:Story B|5:1080:1:Contact", "deep");
			Expect(Ranked(Helper.GetMostPopular(1070, 10, week, Now)) == "1:1072:7:Story A|2:1073:2:Story B", "by parent");
			Expect(Ranked(Helper.GetMostPopular(new DocumentType(1031), 10, week, Now)) == "1:1050:9:Home|2:1090:3:Shop", "by type");
		});
		Test("a failing query reaches the caller as SqlException", () => {
			try {
				Helper.GetMostPopular(-1, week, Now);
				Expect(false, "no exception");
			} catch (SqlException e) {
				// SQL Server severities of 20 and above are fatal connection errors. A lower class
				// shows the query itself was rejected, not that the database was unreachable.
				Expect(e.Class < 20, "connection failed: " + e.Message);
			}
		});

		// The report page.
		Test("drawStat.aspx shows the default report", () => {
			string page = Page("/umbraco/plugins/stat/drawStat.aspx");
			Has(page, "<h3>Visitors</h3><p class=\"guiDialogTiny\">Human visitors, " + Period(week, Now));
			Has(page, "<h3>Pages</h3>");
			Has(page, "Visits:</th><td>4</td>");
			Has(page, "background-color: #A9BED9;\" alt=\"\"/> Firefox (2)</p><p><img src=\"../../images/nada.gif\" style=\"background-color: #A4B5AC;\" alt=\"\"/> Chrome (1)");
			Has(page, "<img src=\"drawPie.aspx?items=item0:2|item1:1|item2:1|\"");
			// Labels arrive URL-encoded in the chart link, with a space as + and & as %26. The
			// grid cell in the check below shows the same name HTML-encoded as &amp;.
			Has(page, "<img src=\"drawBar.aspx?items=Home:9|Story+A:7|News:6|Tools+%26+Toys:5|About:4|\"");
			Has(page, "<td>Tools &amp; Toys</td>");
			Expect(Regex.Matches(page, "<tr class=\"statGridItem").Count == 8, "grid rows");
			Expect(Regex.Matches(page, "<select").Count == 1, "one jump menu");
			foreach (string header in new[] { "Visits", "Browsers", "Top pages", "Page views" })
				Has(page, "<option value=\"" + header.Replace(" ", "") + "\">" + header + "</option>");
		});
		Test("drawStat.aspx shows another report from a starting point", () => {
			string page = Page("/umbraco/plugins/stat/drawStat.aspx?configFile=pageDetails");
			Has(page, "<h3>Pages under Home</h3>");
			Has(page, "Total views:</th><td>29</td>");
			page = Page("/umbraco/plugins/stat/drawStat.aspx?configFile=pageDetails&startingPoint=1090");
			Has(page, "<h3>Pages under Shop</h3><p class=\"guiDialogTiny\">Views of Shop and the pages below it");
			Has(page, "Total views:</th><td>8</td>");
			// With the starting point at 1090 (Shop), Home lies outside the subtree and must not
			// appear in the grid.
			Expect(!page.Contains("<td>Home</td>"), "Home outside Shop");
		});
		// from is midnight three days back and to is tomorrow's midnight, so views from today fall
		// inside the window.
		DateTime from = Now.Date.AddDays(-3), to = Now.Date.AddDays(1);
		string span = "printStartDate=" + from.ToString("yyyy-MM-dd") + "&printEndDate=" + to.ToString("yyyy-MM-dd");
		Test("posted dates narrow the report", () => {
			string page = Page("/umbraco/plugins/stat/drawStat.aspx");
			string form = "";
			// Collects the hidden ASP.NET fields whose names begin with two underscores, such as
			// __VIEWSTATE. Posting them back makes the page treat the request as a postback of its
			// own form.
			foreach (Match m in Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
				form += m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value) + "&";
			// The print query is reused as form fields by renaming
			// "printStartDate=X&printEndDate=Y" to "startDate=X&endDate=Y".
			page = Page("/umbraco/plugins/stat/drawStat.aspx", form + span.Replace("print", "").Replace("StartDate", "startDate").Replace("EndDate", "endDate"));
			Has(page, Period(from, to));
			Has(page, "Visits:</th><td>3</td>");
			Has(page, "<td>News</td><td>3</td>");
		});
		Test("print mode shows only the print layout", () => {
			string page = Page("/umbraco/plugins/stat/drawStat.aspx?print=true&" + span);
			Has(page, Period(from, to));
			Has(page, "Visits:</th><td>3</td>");
			// The print layout must leave out the panel, its menu icons and the resize script.
			Expect(!page.Contains("id=\"Panel1\"") && !page.Contains("menuIcon") && !page.Contains("resizePanel("), "panel shown");
		});
		Test("a report outside reports/ answers 404", () => {
			// A configFile that climbs out of the reports folder must give 404, not a page or a
			// 500.
			using (HttpWebResponse res = Request("/umbraco/plugins/stat/drawStat.aspx?configFile=../statConfig"))
				Expect(res.StatusCode == HttpStatusCode.NotFound, "answered " + (int)res.StatusCode);
		});

		// The chart images.
		Test("drawPie.aspx draws a 3D pie", () => {
			Bitmap pie = Image("/umbraco/plugins/stat/drawPie.aspx?items=item0:5|item1:3|item2:8|", "image/png");
			Expect(pie.Width == 310 && pie.Height == 190, "size");
			Expect(Colours(pie) >= 3, "slices");
			// Only checks that a decimal value such as 2.5 is accepted and still answered as PNG;
			// the image is not examined.
			Image("/umbraco/plugins/stat/drawPie.aspx?items=item0:2.5|item1:3|", "image/png");
			// The same three values in another order must change more than 1000 pixels, so the
			// drawing depends on which item holds which value.
			Expect(Differ(pie, Image("/umbraco/plugins/stat/drawPie.aspx?items=item0:8|item1:3|item2:5|", "image/png")) > 1000, "values");
		});
		Test("drawPie.aspx answers GIF to Internet Explorer", () => {
			// An Internet Explorer user agent must switch the answer to GIF at the same size.
			Bitmap pie = Image("/umbraco/plugins/stat/drawPie.aspx?items=item0:5|item1:3|item2:8|", "image/gif", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)");
			Expect(pie.Width == 310 && pie.Height == 190 && Colours(pie) >= 3, "gif");
		});
		Test("drawBar.aspx draws the chart", () => {
			Bitmap chart = Image("/umbraco/plugins/stat/drawBar.aspx?items=Home:120|About:45|News:80|", "image/png");
			Expect(chart.Width == 400 && chart.Height == 230 && Colours(chart) >= 3, "size and slices");
			// Changing only News from 80 to 81 must alter at least one pixel, so the values reach
			// the drawing.
			Expect(Differ(chart, Image("/umbraco/plugins/stat/drawBar.aspx?items=Home:120|About:45|News:81|", "image/png")) > 0, "values written");
		});

		// The installer and the Reports tree.
		Func<string, int> rows = table => (int)SqlHelper.ExecuteScalar(umbraco.GlobalSettings.DbDSN, CommandType.Text, "select count(*) from " + table + " where appAlias = 'stat'");
		// Installing twice must still leave one row in each table. The check also needs a database
		// with no 'stat' rows yet, so a second run against the same database fails here.
		Test("the installer registers the app and its tree once", () => {
			Expect(rows("umbracoApp") == 0 && rows("umbracoAppTree") == 0, "rows before");
			Page("/umbraco/install.aspx");
			Page("/umbraco/install.aspx");
			Expect(rows("umbracoApp") == 1 && rows("umbracoAppTree") == 1, "rows after");
		});
		Test("the tree lists each report", () => {
			string tree = Page("/umbraco/tree.aspx?app=stat");
			Has(tree, "'plugins/stat/drawStat.aspx?configFile=' + id");
			// One tree node for each XML file in src/reports. The path is relative, so the tests
			// must run from the folder that contains src.
			Expect(Regex.Matches(tree, "<tree nodeID").Count == Directory.GetFiles("src/reports", "*.xml").Length, "one node a report");
			Has(tree, "text=\"Quick Summary\" action=\"javascript:openStat('quickSummary');\"");
			Has(tree, "text=\"Page Details\" action=\"javascript:openStat('pageDetails');\"");
		});

		Console.WriteLine(passed + " passed, " + failed + " failed");
		// A non-zero exit code lets a calling script tell that at least one test failed.
		return failed == 0 ? 0 : 1;
	}
}

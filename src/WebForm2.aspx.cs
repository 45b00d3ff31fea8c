/*
 * Renders the figures passed in the items request value as a flat pie chart and writes it to the
 * response as a PNG image. Entries take the form label:value and are separated by |, so
 * "Home:120|About:45" gives two slices.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using blong.WebControls;

namespace umbracoStat
{
	public class WebForm2 : umbraco.BasePages.UmbracoEnsuredPage
	{
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			WebChart chart = new WebChart(WebChart.ChartType.Pie,"none"); 
			// A request without items makes Request["items"] null, and Split then throws.
			string[] items = Request["items"].Split("|".ToCharArray());
			string[] item;
			foreach (string s in items)
			{
				// Skips empty pieces, such as the one a trailing | leaves behind.
				if (s!="")
				{
					item = s.Split(":".ToCharArray());
					// The text after the first colon must parse as a float under the current
					// culture; a piece without a colon throws IndexOutOfRangeException.
					chart.WebChartItems.Add(new WebChartItem(float.Parse(item[1]),0, item[0]));

				}
			}

			chart.ShowLegend = false;
			chart.ShowTitle = false;
			chart.ShowValues = true;
			chart.ColorPrimary = System.Drawing.ColorTranslator.FromHtml("#A9BED9"); //slice
			chart.Format = WebChart.ChartFormat.Png;
			MemoryStream ms = chart.RenderWebChartImage();
			Response.ContentType = "image/png";
			ms.WriteTo(Response.OutputStream);
			chart.Dispose();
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
			/// Required method for Designer support - do not modify
			/// the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent()
			{    
				this.Load += new System.EventHandler(this.Page_Load);
			}
			#endregion
	}

}

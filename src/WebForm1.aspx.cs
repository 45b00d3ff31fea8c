/*
 * Draws the figures in the items request value as a 3D pie chart on a 310 by 190 bitmap and
 * returns it as an image. It takes the same label:value|label:value input as the flat chart and
 * pulls the smallest slice out from the pie. It sends GIF to Internet Explorer and PNG to other
 * browsers.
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
using System.Drawing.PieChart;
using umbraco.imaging.ImageManipulation;
using System.IO;


namespace umbracoStat
{
	public class WebForm1 : umbraco.BasePages.UmbracoEnsuredPage
	{
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			string[] items = Request["items"].Split("|".ToCharArray());
			// The arrays are sized to every piece, empty ones included; those keep a null legend
			// and a zero value.
			string[] legend = new string[items.Length];
			float[] displacements = new float[items.Length];
			decimal[] relativeValues = new decimal[items.Length];
			// Get legends and values from items
			decimal smallest = 0;
			int pieNumber = -1;
			for (int i=0;i<items.Length;i++)
			{
				if (items[i]!="")
				{
					string[] item = items[i].Split(":".ToCharArray());
					legend[i] = item[0];
					relativeValues[i] = decimal.Parse(item[1]);
					displacements[i] = 0f;
					// While pieNumber is -1 no value is set yet. For "A:5|B:3|C:8",
					// pieNumber ends at 1.
					if (pieNumber==-1 || relativeValues[i]<smallest)
					{
						pieNumber = i;
						smallest = relativeValues[i];
					}
				}
			} 
			// We slide the smallest one to make it more readable!
			if (pieNumber!=-1)
				displacements[pieNumber] = 0.25f; 
			float thickness = 0.15f;

			// List of colors
			string[] hexColors = {"A9BED9", "A4B5AC", "ACE4EC", "63A480", "343F41"};
			// Alpha 210 makes the slices slightly transparent.
			Color[] colors = new Color[hexColors.Length];
			for (int i=0;i<hexColors.Length;i++)
				colors[i] = Color.FromArgb(210, System.Drawing.ColorTranslator.FromHtml("#"+hexColors[i]));
		
			//IMAGE
			Bitmap bitmap = new Bitmap(310,190);
			Graphics g = System.Drawing.Graphics.FromImage(bitmap);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			//PIECHART
			PieChart3D chart = new PieChart3D(5,5,300,180, relativeValues, thickness, legend);
			//FIT TO RECTANGLE
			chart.FitToBoundingRectangle = true;
			chart.InitialAngle = -30.0F;
			chart.EdgeColorType = EdgeColorType.Darker;
			chart.EdgeLineWidth = 1F;
			chart.ShadowStyle = ShadowStyle.FadedShadow;
			//DISPLACEMENT
			chart.SliceRelativeDisplacements = displacements;
			//COLORS
			chart.Colors = colors;
			chart.Font = new Font("arial", 10, GraphicsUnit.Pixel);
			chart.ForeColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
			// The chart is drawn once onto the bitmap; the branch below only picks how that bitmap
			// is encoded.
			chart.Draw(g);
			g.Dispose();
			
			//When displaying amount og graphs on a Umbraco page IE has a limitation in allowed PNG files, therefore we are using GIF for this
			// http://support.microsoft.com/default.aspx?scid=kb;en-us;890391
			if (Request.Browser.Browser=="IE")
			{
				// GIF holds at most 256 palette colors, so the antialiased bitmap is reduced to a
				// palette before saving.
				OctreeQuantizer quantizer = new OctreeQuantizer(255,8,System.Drawing.ColorTranslator.FromHtml("#FFFFFF").ToArgb());
				using (Bitmap quantized = quantizer.Quantize(bitmap)) 
				{
					Response.ContentType = "image/gif";
					quantized.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Gif);
					quantized.Dispose();
				}
			} 
			else
			{
				// PNG encoding needs a seekable stream, which the response output stream is not,
				// so the image is saved to memory first and then copied out.
				MemoryStream ms = new MemoryStream();
				Response.ContentType = "image/png";
				bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
				ms.WriteTo(Response.OutputStream);
			}
			bitmap.Dispose();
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

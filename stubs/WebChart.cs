// Replacement for the WebChart control library (blong.WebControls): the called members only,
// drawing the chart with System.Drawing and encoding it into a stream.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace blong.WebControls {
	public class WebChartItem {
		public float Value;
		public float Explode;
		public string Label;

		public WebChartItem(float value, float explode, string label) {
			Value = value;
			Explode = explode;
			Label = label;
		}
	}

	public class WebChart : IDisposable {
		public enum ChartType { Pie }
		public enum ChartFormat { Png }

		public List<WebChartItem> WebChartItems = new List<WebChartItem>();
		public bool ShowLegend = true, ShowTitle = true, ShowValues;
		public Color ColorPrimary = Color.SteelBlue;
		public ChartFormat Format;
		public int Width = 400, Height = 230;
		ChartType _type;
		string _title;

		public WebChart(ChartType type, string title) {
			_type = type;
			_title = title;
		}

		public MemoryStream RenderWebChartImage() {
			MemoryStream ms = new MemoryStream();
			using (Bitmap bitmap = new Bitmap(Width, Height))
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 10, GraphicsUnit.Pixel)) {
				g.Clear(Color.White);
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				float top = 10f;
				if (ShowTitle) {
					g.DrawString(_title, font, Brushes.Black, 10f, 4f);
					top += 14f;
				}
				float total = 0f;
				foreach (WebChartItem item in WebChartItems)
					total += item.Value;
				float size = Math.Min(Height - top - 10f, ShowLegend ? Width * 0.6f : Width - 20f);
				RectangleF pie = new RectangleF((ShowLegend ? Width * 0.6f : Width) / 2f - size / 2f, top, size, size);
				float angle = -90f;
				for (int i = 0; i < WebChartItems.Count && total > 0f; i++) {
					WebChartItem item = WebChartItems[i];
					float sweep = 360f * item.Value / total;
					// Each slice a shade of the primary colour, lighter by turn.
					float f = 1f - (i % 5) * 0.15f;
					Color c = Color.FromArgb((int)(ColorPrimary.R * f), (int)(ColorPrimary.G * f), (int)(ColorPrimary.B * f));
					using (Brush b = new SolidBrush(c))
						g.FillPie(b, pie.X, pie.Y, pie.Width, pie.Height, angle, sweep);
					g.DrawPie(Pens.White, pie.X, pie.Y, pie.Width, pie.Height, angle, sweep);
					double middle = (angle + sweep / 2f) * Math.PI / 180.0;
					string text = item.Label + (ShowValues ? ": " + item.Value : "");
					SizeF ts = g.MeasureString(text, font);
					g.DrawString(text, font, Brushes.Black, pie.X + pie.Width / 2f + (float)Math.Cos(middle) * pie.Width * 0.3f - ts.Width / 2f,
						pie.Y + pie.Height / 2f + (float)Math.Sin(middle) * pie.Height * 0.3f - ts.Height / 2f);
					if (ShowLegend) {
						using (Brush b = new SolidBrush(c))
							g.FillRectangle(b, Width * 0.62f, top + i * 14f, 10f, 10f);
						g.DrawString(text, font, Brushes.Black, Width * 0.62f + 14f, top + i * 14f);
					}
					angle += sweep;
				}
				bitmap.Save(ms, ImageFormat.Png);
			}
			ms.Position = 0;
			return ms;
		}

		public void Dispose() {
			WebChartItems.Clear();
		}
	}
}

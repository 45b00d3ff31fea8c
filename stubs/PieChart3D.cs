// Replacement for the 3D pie chart library (System.Drawing.PieChart): the called members only,
// drawing with System.Drawing a tilted pie with thickness, pulled-out slices, edges, a shadow and texts.
using System;
using System.Drawing;

namespace System.Drawing.PieChart {
	public enum EdgeColorType { Darker }
	public enum ShadowStyle { FadedShadow }

	public class PieChart3D {
		RectangleF _bounds;
		decimal[] _values;
		float _thickness;
		string[] _texts;

		public bool FitToBoundingRectangle;
		public float InitialAngle;
		public EdgeColorType EdgeColorType;
		public float EdgeLineWidth = 1F;
		public ShadowStyle ShadowStyle;
		public float[] SliceRelativeDisplacements = new float[0];
		public Color[] Colors = { Color.SteelBlue };
		public Font Font = SystemFonts.DefaultFont;
		public Color ForeColor = Color.Black;

		public PieChart3D(float x, float y, float width, float height, decimal[] values, float sliceRelativeHeight, string[] texts) {
			_bounds = new RectangleF(x, y, width, height);
			_values = values;
			_thickness = sliceRelativeHeight;
			_texts = texts;
		}

		static Color Darker(Color c) {
			return Color.FromArgb(c.A, c.R * 2 / 3, c.G * 2 / 3, c.B * 2 / 3);
		}

		float Displacement(int i) {
			return i < SliceRelativeDisplacements.Length ? SliceRelativeDisplacements[i] : 0f;
		}

		/// <summary>
		/// Draw never reads EdgeColorType or ShadowStyle. It always draws darker edges and a
		/// four-step faded shadow, whatever those fields hold.
		/// </summary>
		public void Draw(Graphics g) {
			float total = 0f, pull = 0f;
			for (int i = 0; i < _values.Length; i++) {
				total += (float)_values[i];
				pull = Math.Max(pull, Displacement(i));
			}
			if (total <= 0f)
				return;
			// The pie's top is an ellipse squeezed to a tilt; its side is the thickness below it.
			float depth = _bounds.Height * _thickness;
			float scale = FitToBoundingRectangle ? 1f / (1f + pull) : 1f;
			float rx = _bounds.Width / 2f * scale, ry = (_bounds.Height - depth) / 2f * scale;
			float cx = _bounds.X + _bounds.Width / 2f, cy = _bounds.Y + (_bounds.Height - depth) / 2f;

			using (Brush shadow = new SolidBrush(Color.FromArgb(40, Color.Black)))
				for (int k = 1; k <= 4; k++)
					g.FillEllipse(shadow, cx - rx * (1f + pull) + k, cy - ry * (1f + pull) + depth + k, 2 * rx * (1f + pull), 2 * ry * (1f + pull));

			float[] starts = new float[_values.Length], sweeps = new float[_values.Length];
			PointF[] offsets = new PointF[_values.Length];
			float angle = InitialAngle;
			for (int i = 0; i < _values.Length; i++) {
				starts[i] = angle;
				sweeps[i] = 360f * (float)_values[i] / total;
				double middle = (angle + sweeps[i] / 2f) * Math.PI / 180.0;
				offsets[i] = new PointF((float)Math.Cos(middle) * rx * Displacement(i), (float)Math.Sin(middle) * ry * Displacement(i));
				angle += sweeps[i];
			}
			// The side: the slice stacked from the bottom up in a darker colour; then the top with its edge.
			for (float k = depth; k >= 0f; k -= 1f)
				for (int i = 0; i < _values.Length; i++) {
					if (sweeps[i] <= 0f)
						continue;
					Color c = Colors[i % Colors.Length];
					using (Brush b = new SolidBrush(k > 0f ? Darker(c) : c))
						g.FillPie(b, cx - rx + offsets[i].X, cy - ry + offsets[i].Y + k, 2 * rx, 2 * ry, starts[i], sweeps[i]);
					if (k == 0f || k == depth)
						using (Pen edge = new Pen(Darker(Darker(c)), EdgeLineWidth))
							g.DrawPie(edge, cx - rx + offsets[i].X, cy - ry + offsets[i].Y + k, 2 * rx, 2 * ry, starts[i], sweeps[i]);
				}
			using (Brush text = new SolidBrush(ForeColor))
				for (int i = 0; i < _values.Length; i++) {
					if (sweeps[i] <= 0f || _texts == null || i >= _texts.Length || _texts[i] == null)
						continue;
					double middle = (starts[i] + sweeps[i] / 2f) * Math.PI / 180.0;
					SizeF size = g.MeasureString(_texts[i], Font);
					g.DrawString(_texts[i], Font, text, cx + offsets[i].X + (float)Math.Cos(middle) * rx * 0.6f - size.Width / 2f,
						cy + offsets[i].Y + (float)Math.Sin(middle) * ry * 0.6f - size.Height / 2f);
				}
		}
	}
}

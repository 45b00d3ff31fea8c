// Stand-in for the CMS host (the back office that loads this plug-in): only the members that the
// plug-in calls, in plain form. Signing in, the content cache and the real tree and menus are not rebuilt.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.ApplicationBlocks.Data;

namespace umbraco {
	public class GlobalSettings {
		public static string DbDSN { get { return ConfigurationManager.AppSettings["umbracoDbDSN"]; } }
		public static string Path { get { return ConfigurationManager.AppSettings["umbracoPath"] ?? "/umbraco"; } }
	}

	public class helper {
		public static string Request(string name) {
			return HttpContext.Current.Request[name] ?? "";
		}

		public static string SpaceCamelCasing(string text) {
			StringBuilder sb = new StringBuilder();
			foreach (char c in text) {
				if (char.IsUpper(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ')
					sb.Append(' ');
				sb.Append(sb.Length == 0 ? char.ToUpper(c) : c);
			}
			return sb.ToString();
		}
	}

	public class xmlHelper {
		public static string GetNodeValue(XmlNode n) {
			return n == null ? "" : n.InnerText;
		}
	}
}

namespace umbraco.BasePages {
	public class UmbracoEnsuredPage : Page {
		public string UmbracoPath { get { return GlobalSettings.Path; } }

		// Mono wraps every exception of a page in a 500; as on .NET, an HttpException keeps its own status.
		public override void ProcessRequest(HttpContext context) {
			try {
				base.ProcessRequest(context);
			} catch (HttpUnhandledException e) when (e.InnerException is HttpException) {
				throw e.InnerException;
			}
		}
	}
}

namespace umbraco.interfaces {
	public interface ITree {
		int id { set; }
		string app { set; }
		void RenderJS(ref StringBuilder Javascript);
		void Render(ref XmlDocument Tree);
	}
}

namespace umbraco.cms.businesslogic.web {
	public class Document {
		public int Id;
		public string Text;

		public Document(int id) {
			Id = id;
			Text = (string)SqlHelper.ExecuteScalar(GlobalSettings.DbDSN, CommandType.Text, "select text from umbracoNode where id = @id", new SqlParameter("@id", id));
			if (Text == null)
				throw new ArgumentException("No document with id " + id);
		}

		public static Document[] GetRootDocuments() {
			List<Document> docs = new List<Document>();
			// Every umbracoNode row with parent -1 comes back here, whatever its object type. The
			// real method keeps only root nodes of the document type, so this stub would also list
			// media or other roots.
			using (SqlDataReader dr = SqlHelper.ExecuteReader(GlobalSettings.DbDSN, CommandType.Text, "select id from umbracoNode where parentID = -1 order by sortOrder"))
				while (dr.Read())
					docs.Add(new Document(dr.GetInt32(0)));
			return docs.ToArray();
		}
	}

	public class DocumentType {
		public int Id;
		public DocumentType(int id) { Id = id; }
	}
}

namespace umbraco.uicontrols {
	// A panel that renders its menu bar, then its child controls.
	public class UmbracoPanel : Panel {
		public ScrollingMenu Menu;

		public bool hasMenu {
			get { return Menu != null; }
			set {
				if (value && Menu == null)
					Controls.AddAt(0, Menu = new ScrollingMenu());
			}
		}
	}

	public class ScrollingMenu : WebControl {
		public ScrollingMenu() : base(HtmlTextWriterTag.Div) { CssClass = "menubar"; }

		public MenuIconI NewIcon() {
			MenuIconI icon = new MenuIconI();
			Controls.Add(icon);
			return icon;
		}

		public void InsertSplitter() {
			Controls.Add(new LiteralControl("<span class=\"splitter\">|</span>"));
		}

		public DropDownList NewDropDownList() {
			DropDownList list = new DropDownList();
			Controls.Add(list);
			return list;
		}
	}

	public class MenuIconI : Control {
		public string ImageURL = "", AltText = "", OnClickCommand = "";

		protected override void Render(HtmlTextWriter writer) {
			writer.Write("<img class=\"menuIcon\" src=\"{0}\" alt=\"{1}\" title=\"{1}\" onclick=\"{2}\"/>",
				HttpUtility.HtmlAttributeEncode(ImageURL), HttpUtility.HtmlAttributeEncode(AltText), HttpUtility.HtmlAttributeEncode(OnClickCommand));
		}
	}
}

namespace umbraco.imaging.ImageManipulation {
	// Reduces a bitmap to an 8-bit palette (a 6x7x6 colour cube plus the transparent colour) so that it saves as GIF.
	public class OctreeQuantizer {
		int _transparent;

		/// <summary>
		/// maxColors and maxColorBits are ignored here, and the palette is fixed. A real octree
		/// quantizer builds its palette from the colours found in the source image.
		/// </summary>
		public OctreeQuantizer(int maxColors, int maxColorBits, int transparentArgb) {
			_transparent = transparentArgb;
		}

		public Bitmap Quantize(Bitmap source) {
			Bitmap result = new Bitmap(source.Width, source.Height, PixelFormat.Format8bppIndexed);
			ColorPalette palette = result.Palette;
			for (int i = 0; i < 252; i++)
				palette.Entries[i] = Color.FromArgb(i / 42 * 51, i / 6 % 7 * 85 / 2, i % 6 * 51);
			palette.Entries[252] = Color.FromArgb(_transparent);
			result.Palette = palette;
			BitmapData data = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
			byte[] row = new byte[data.Stride];
			for (int y = 0; y < result.Height; y++) {
				for (int x = 0; x < result.Width; x++) {
					Color c = source.GetPixel(x, y);
					row[x] = c.A < 128 ? (byte)252 : (byte)((c.R + 25) / 51 * 42 + (c.G * 6 + 127) / 255 * 6 + (c.B + 25) / 51);
				}
				System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
			}
			result.UnlockBits(data);
			return result;
		}
	}
}

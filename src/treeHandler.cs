/*
 * Supplies the back-office tree for the statistics section: Render adds one node per non-hidden
 * .xml file in the plugin's reports folder, and RenderJS provides the openStat function those
 * nodes call. Each node passes its file name without extension, which drawStat reads as configFile
 * and resolves back under its reports folder.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.ApplicationBlocks.Data;
using umbraco;
using System.Xml;
using umbraco.interfaces;
using System.Text;
using System.IO;

namespace umbracoStat
{
	public class treeHandler : ITree
	{
		public treeHandler()
		{
		}

		private int _id;
		public int id
		{
			set { _id = value;}		
		}

		private string _app;
		public string app
		{
			set { _app = value;}
		}

		public void RenderJS(ref StringBuilder Javascript)
		{
			// openStat loads the report page in the right frame with the node's name as
			// configFile.
			Javascript.Append(@"
function openStat(id) {
	parent.right.document.location.href = 'plugins/stat/drawStat.aspx?configFile=' + id;
}
");
		}
		public void Render(ref XmlDocument Tree)
		{

			string rootDir = HttpContext.Current.Server.MapPath(umbraco.GlobalSettings.Path + "/plugins/stat/reports");
			XmlNode root = Tree.DocumentElement;
			
			// Find all report xml files in the reports dir
			DirectoryInfo di = new DirectoryInfo(rootDir);
			FileInfo[] pluginFiles = di.GetFiles("*.xml");

			foreach(FileInfo fi in pluginFiles) {
				// Hidden files are left out of the tree.
				if ((fi.Attributes & FileAttributes.Hidden) == 0) {
					// Insert into tree
					XmlElement tn = Tree.CreateElement("tree");
					
					tn.SetAttribute("nodeID", fi.FullName);
					// Display text is the file name with ".xml" removed, passed through
					// helper.SpaceCamelCasing.
					tn.SetAttribute("text", helper.SpaceCamelCasing(fi.Name.Replace(".xml", "")));
					tn.SetAttribute("action", "javascript:openStat('" + fi.Name.Replace(".xml", "") + "');");
					tn.SetAttribute("src", "");
					tn.SetAttribute("menu", "");
					tn.SetAttribute("icon", "statistik.gif");
					tn.SetAttribute("openIcon", "statistik.gif");
					tn.SetAttribute("nodeType", "xslt");

					root.AppendChild(tn);
				}
			}
			
		}
	}
}

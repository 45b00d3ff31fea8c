<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="System.Text" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="Microsoft.ApplicationBlocks.Data" %>
<%-- Stand-in for the CMS host's tree page: builds an app's trees from their umbracoAppTree rows. --%>
<script runat="server">
protected override void Render(HtmlTextWriter writer) {
	string app = Request["app"] ?? "stat";
	StringBuilder js = new StringBuilder();
	XmlDocument tree = new XmlDocument();
	tree.LoadXml("<tree/>");
	using (SqlDataReader dr = SqlHelper.ExecuteReader(umbraco.GlobalSettings.DbDSN, CommandType.Text,
			"select treeHandlerAssembly, treeHandlerType from umbracoAppTree where appAlias = @app order by treeSortOrder", new SqlParameter("@app", app)))
		while (dr.Read()) {
			System.Reflection.Assembly asm = System.Reflection.Assembly.Load(dr.GetString(0));
			umbraco.interfaces.ITree handler = (umbraco.interfaces.ITree)Activator.CreateInstance(asm.GetType(dr.GetString(0) + "." + dr.GetString(1), true));
			handler.id = -1;
			handler.app = app;
			handler.RenderJS(ref js);
			handler.Render(ref tree);
		}
	writer.Write("<html><head><script type=\"text/javascript\">" + js + "</" + "script></head><body><xml id=\"treeXml\">" + tree.OuterXml + "</xml></body></html>");
}
</script>

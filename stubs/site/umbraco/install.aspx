<%@ Page Language="C#" %>
<%-- Stand-in for the CMS host's package installer: runs the plug-in's installer once it is copied in. --%>
<% new umbracoStat.installer(); %>
<html><body><p>umbracoStat installed.</p></body></html>

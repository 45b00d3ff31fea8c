<%@ Page Language="C#" AutoEventWireup="false" Inherits="umbracoStat.drawStat" %>
<%@ Register TagPrefix="umb" Namespace="umbraco.uicontrols" Assembly="stubs" %>
<!DOCTYPE html>
<html>
<head>
<title>Statistics</title>
<style>
body { font-family: Arial, sans-serif; font-size: 11px; }
.statSection th { text-align: left; vertical-align: top; width: 160px; }
.legend p { margin: 2px 0; }
.legend img { width: 10px; height: 10px; }
.statGridHeader { font-weight: bold; }
.statGridItemAlt { background: #eef; }
</style>
<script type="text/javascript" src="../../js/umbracoPanel.js"></script>
<script type="text/javascript">
var reportStart = new Date(<asp:Literal id="jsStartDate" runat="server"/>);
var reportEnd = new Date(<asp:Literal id="jsEndDate" runat="server"/>);
function isoDate(d) { return d.getFullYear() + '-' + (d.getMonth() + 1) + '-' + d.getDate(); }
function reportQuery(extra) {
	var q = new URLSearchParams(location.search), keep = new URLSearchParams();
	['configFile', 'startingPoint'].forEach(function (k) { if (q.get(k)) keep.set(k, q.get(k)); });
	for (var k in extra) keep.set(k, extra[k]);
	return 'drawStat.aspx?' + keep.toString();
}
function doPrint() {
	window.open(reportQuery({ print: 'true', printStartDate: isoDate(reportStart), printEndDate: isoDate(reportEnd) }));
}
function changeDates() {
	var start = prompt('Start date (yyyy-mm-dd)', isoDate(reportStart));
	if (!start) return;
	var end = prompt('End date (yyyy-mm-dd)', isoDate(reportEnd));
	if (!end) return;
	var form = document.forms[0];
	form.startDate.value = start;
	form.endDate.value = end;
	form.submit();
}
function changeStartingPoint() {
	var id = prompt('Id of the page to start from', '');
	if (id) document.location.href = reportQuery({ startingPoint: id });
}
</script>
</head>
<body <asp:Literal id="bodyAttributes" runat="server"/>>
<form id="statForm" runat="server">
<input type="hidden" id="startDate" runat="server"/>
<input type="hidden" id="endDate" runat="server"/>
<asp:PlaceHolder id="master" runat="server">
<umb:UmbracoPanel id="Panel1" runat="server">
<a name="top"></a>
<asp:PlaceHolder id="PlaceHolderStat" runat="server"/>
</umb:UmbracoPanel>
</asp:PlaceHolder>
<asp:PlaceHolder id="PlaceHolderPrint" runat="server"/>
</form>
</body>
</html>

<%@ Application Inherits="umbracoStat.Global" %>

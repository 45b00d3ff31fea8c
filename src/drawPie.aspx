<%@ Page Language="C#" AutoEventWireup="false" Inherits="umbracoStat.WebForm1" %>

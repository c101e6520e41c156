<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.FConfigure" %>
<html><head><link href="css/base.css" type="text/css" rel="stylesheet" /></head><body>
<form runat="server"><asp:Panel ID="Panel1" runat="server" /></form>
</body></html>

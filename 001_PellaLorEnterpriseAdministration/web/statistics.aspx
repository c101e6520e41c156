<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.StatisticsPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2><asp:Label ID="lblPageTitle" runat="server" /></h2>
<asp:Panel ID="pnlGlobal" runat="server" />
<h2><asp:Label ID="lblGraphTitle" runat="server" /> graph</h2>
<asp:Image ID="imgGraph" runat="server" />
<asp:Panel ID="pnlFilters" runat="server" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.AdministrationSupportPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Support</h2>
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.FiltersUserSettingsPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<pl:Searcher ID="Searcher" runat="server" Title="Search for a user" SearchFields="Username|User name,Fullname|Full name" />
<asp:Label ID="ErrorText" runat="server" ForeColor="Red" />
<asp:DropDownList ID="ddlFilters" runat="server" AutoPostBack="true" DataTextField="FilterName" DataValueField="FilterGUID" />
<asp:DataGrid ID="dgUserSettings" runat="server" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

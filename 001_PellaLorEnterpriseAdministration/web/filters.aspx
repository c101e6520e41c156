<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.FiltersPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Filters</h2>
<asp:DataGrid ID="grFilters" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[FilterGUID]" HeaderText="GUID" />
<asp:BoundColumn DataField="[FilterName]" HeaderText="Filter" />
<asp:ButtonColumn Text="Edit" ButtonType="PushButton" />
</Columns>
</asp:DataGrid>
<asp:Panel ID="pnlEdit" runat="server" Visible="false" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

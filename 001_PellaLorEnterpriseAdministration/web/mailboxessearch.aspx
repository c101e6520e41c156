<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.MailboxesSearchPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<pl:Searcher ID="Searcher" runat="server" SearchFields="Username|User name,Fullname|Full name" />
<pl:ListSorter ID="lstSorter" runat="server" SortFields="Username|User name,Fullname|Full name,FilterEnabled|Filter" />
<asp:DataGrid ID="dgUsers" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[UID]" HeaderText="UID" />
<asp:BoundColumn DataField="[Username]" HeaderText="User name" />
<asp:BoundColumn DataField="[Fullname]" HeaderText="Full name" />
<asp:TemplateColumn HeaderText="Filter"><ItemTemplate><input type="checkbox" name="chkFilter" value="<%# DataBinder.Eval(Container.DataItem, "[UID]") %>" <%# (bool)DataBinder.Eval(Container.DataItem, "[FilterEnabled]") ? "checked" : "" %> /></ItemTemplate></asp:TemplateColumn>
</Columns>
<PagerStyle Mode="NumericPages" />
</asp:DataGrid>
<asp:Button ID="btnSave" runat="server" Text="Save" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

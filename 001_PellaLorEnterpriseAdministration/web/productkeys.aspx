<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.ProductKeysPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Product keys</h2>
<asp:DataGrid ID="dgActive" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[Key]" HeaderText="Key" />
<asp:BoundColumn DataField="[ValidFrom]" HeaderText="Valid from" />
<asp:BoundColumn DataField="[ValidTo]" HeaderText="Valid to" />
<asp:BoundColumn DataField="[Mailboxes]" HeaderText="Mailboxes" />
</Columns>
</asp:DataGrid>
<table>
<tr><td>Licensed mailboxes:</td><td><asp:Label ID="lblValidMailboxes" runat="server" /></td></tr>
<tr><td>Active mailboxes:</td><td><asp:Label ID="lblActiveMailboxes" runat="server" /></td></tr>
<tr><td>Unused licences:</td><td><asp:Label ID="lblUnused" runat="server" /></td></tr>
</table>
<asp:Panel ID="pnlWarning" runat="server" Visible="false" ForeColor="Red">More mailboxes are active than are licensed.</asp:Panel>
<h2>Expired product keys</h2>
<asp:DataGrid ID="dgExpired" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[Key]" HeaderText="Key" />
<asp:BoundColumn DataField="[ValidFrom]" HeaderText="Valid from" />
<asp:BoundColumn DataField="[ValidTo]" HeaderText="Valid to" />
<asp:BoundColumn DataField="[Mailboxes]" HeaderText="Mailboxes" />
</Columns>
</asp:DataGrid>
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

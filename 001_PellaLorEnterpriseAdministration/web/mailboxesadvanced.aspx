<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.MailboxesAdvancedPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>New mailboxes</h2>
Filtering: <asp:DropDownList ID="lstDefault" runat="server"><asp:ListItem>Enabled</asp:ListItem><asp:ListItem>Disabled</asp:ListItem></asp:DropDownList>
<asp:Button ID="btnSafe" runat="server" Text="Save" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

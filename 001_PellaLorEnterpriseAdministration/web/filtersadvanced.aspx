<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.FiltersAdvancedPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Blocked messages</h2>
<asp:RadioButton ID="rbDelete" runat="server" GroupName="pp" Text="Delete" /><br />
<asp:RadioButton ID="rbMove" runat="server" GroupName="pp" Text="Move to the SPAM folder" />
<asp:CheckBox ID="chbMarkAsRead" runat="server" Text="and mark as read" /><br />
<asp:Button ID="btnSavePost" runat="server" Text="Save" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

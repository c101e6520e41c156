<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.DefaultPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Registration</h2>
<table>
<tr><td>Company:</td><td><asp:Label ID="lblRegCompany" runat="server" /></td></tr>
<tr><td>Contact:</td><td><asp:Label ID="lblRegContact" runat="server" /></td></tr>
<tr><td>E-mail:</td><td><asp:Label ID="lblRegEmail" runat="server" /></td></tr>
</table>
<h2>Installation</h2>
<table>
<tr><td>Identity:</td><td><asp:Label ID="lblRegId" runat="server" /></td></tr>
<tr><td>Engine version:</td><td><asp:Label ID="lblRegEngine" runat="server" /></td></tr>
<tr><td>Directory:</td><td><asp:Label ID="lblDirectory" runat="server" /></td></tr>
</table>
<asp:Panel ID="pnlConsultant" runat="server" Visible="false">
<h2>Consultant</h2>
<table>
<tr><td>Consultant:</td><td><asp:Label ID="lblConsultant" runat="server" /></td></tr>
<tr><td>Contact:</td><td><asp:Label ID="lblConsultantContact" runat="server" /></td></tr>
<tr><td>E-mail:</td><td><asp:Label ID="lblConsultantEmail" runat="server" /></td></tr>
</table>
</asp:Panel>
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

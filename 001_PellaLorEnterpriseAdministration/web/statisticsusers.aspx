<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.StatisticsUsersPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Top processed</h2>
<asp:DataGrid ID="dgTopProcessed" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[UserName]" HeaderText="User" />
<asp:BoundColumn DataField="[FullName]" HeaderText="Full name" />
<asp:BoundColumn DataField="[Count]" HeaderText="Messages" />
<asp:ButtonColumn Text="Show" ButtonType="PushButton" />
</Columns>
</asp:DataGrid>
<h2>Top blocked</h2>
<asp:DataGrid ID="dgTopBlocked" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[UserName]" HeaderText="User" />
<asp:BoundColumn DataField="[FullName]" HeaderText="Full name" />
<asp:BoundColumn DataField="[Count]" HeaderText="Messages" />
<asp:ButtonColumn Text="Show" ButtonType="PushButton" />
</Columns>
</asp:DataGrid>
<h2>Top ignored</h2>
<asp:DataGrid ID="dgTopIgnored" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="[UserName]" HeaderText="User" />
<asp:BoundColumn DataField="[FullName]" HeaderText="Full name" />
<asp:BoundColumn DataField="[Count]" HeaderText="Messages" />
<asp:ButtonColumn Text="Show" ButtonType="PushButton" />
</Columns>
</asp:DataGrid>
<pl:Searcher ID="Searcher" runat="server" SearchFields="Username|User name,Fullname|Full name" />
<asp:CustomValidator ID="Validator" runat="server" />
<asp:Panel ID="pnlDetails" runat="server">
<table>
<tr><td>Name:</td><td><asp:Label ID="lblCUsername" runat="server" /></td></tr>
<tr><td>Login:</td><td><asp:Label ID="lblCLogin" runat="server" /></td></tr>
<tr><td>E-mail:</td><td><asp:Label ID="lblCEmail" runat="server" /></td></tr>
</table>
<h2><asp:Label ID="lblCImage" runat="server" /></h2>
<asp:Image ID="imgGraph" runat="server" />
</asp:Panel>
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.ProductKeysAddPage" %>
<pl:HeaderCtrl ID="HeaderCtrl1" runat="server" />
<form id="Form1" runat="server">
<h2>Add a product key</h2>
<asp:TextBox ID="txtNp1" runat="server" MaxLength="5" Columns="5" />
<asp:TextBox ID="txtNp2" runat="server" MaxLength="5" Columns="5" />
<asp:TextBox ID="txtNp3" runat="server" MaxLength="5" Columns="5" />
<asp:TextBox ID="txtNp4" runat="server" MaxLength="5" Columns="5" />
<asp:TextBox ID="txtNp5" runat="server" MaxLength="5" Columns="5" />
<asp:CustomValidator ID="cvNpk1" runat="server" ControlToValidate="txtNp1" ValidateEmptyText="true" Display="Dynamic" ErrorMessage="Group 1 is not valid." />
<asp:CustomValidator ID="cvNpk2" runat="server" ControlToValidate="txtNp2" ValidateEmptyText="true" Display="Dynamic" ErrorMessage="Group 2 is not valid." />
<asp:CustomValidator ID="cvNpk3" runat="server" ControlToValidate="txtNp3" ValidateEmptyText="true" Display="Dynamic" ErrorMessage="Group 3 is not valid." />
<asp:CustomValidator ID="cvNpk4" runat="server" ControlToValidate="txtNp4" ValidateEmptyText="true" Display="Dynamic" ErrorMessage="Group 4 is not valid." />
<asp:CustomValidator ID="cvNpk5" runat="server" ControlToValidate="txtNp5" ValidateEmptyText="true" Display="Dynamic" ErrorMessage="Group 5 is not valid." />
<asp:Button ID="btnAddProductKey" runat="server" Text="Add" />
<asp:CustomValidator ID="cvError" runat="server" />
</form>
<pl:FooterCtrl ID="FooterCtrl1" runat="server" />

<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UploadStockFile.aspx.cs" Inherits="Inventory_UploadStockFile" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Upload Stock File</title>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:FileUpload ID="FileUpload1" runat="server" />
        <asp:Button ID="BtnUpload" runat="server" Text="Upload" OnClick="Button1_Click" />
        <asp:Button ID="ButtonConfirm" runat="server" Text="Confirm" OnClick="ButtonConfirm_Click" Enabled="false" />
        <br />
        <asp:Label ID="LabelResult" runat="server" />
        <table>
            <thead>
                <tr><th>No.</th><th>Bar Code</th><th>Name</th><th>Amount in System</th><th>Amount Counted</th></tr>
            </thead>
            <tbody>
                <asp:Literal ID="Literal1" runat="server" />
            </tbody>
        </table>
        <asp:Label ID="LabelTotal" runat="server" />
    </form>
</body>
</html>

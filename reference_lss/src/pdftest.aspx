<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.pdftest" %>
<!DOCTYPE html>
<html>
<head><title>PDF test</title></head>
<body>
    <form id="form1" runat="server">
        <p>PDF test</p>
    </form>
</body>
</html>

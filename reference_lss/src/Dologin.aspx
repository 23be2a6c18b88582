<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.Dologin" %>
<!DOCTYPE html>
<html>
<head><title>Resultat</title></head>
<body>
    <form id="form1" runat="server">
        <div id="result"><%= GetSignedXml() %></div>
    </form>
    <script>window.parent.postMessage(document.getElementById("result").textContent, "*");</script>
</body>
</html>

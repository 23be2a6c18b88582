<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.SignPdf" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Underskriv PDF</title></head>
<body>
    <form id="form1" runat="server" action="DoSign.aspx">
        <iframe src="PdfFeeder.aspx" width="100%" height="500"></iframe>
        <p>Brugernavn <input type="text" id="brugernavn" name="brugernavn" tabindex="1" /></p>
        <p>Certifikat <span id="certifikater"></span></p>
        <p>Adgangskode <input type="password" name="password" tabindex="2" /></p>
        <p><input type="checkbox" name="rememberme" tabindex="3" /> Husk brugernavn</p>
        <p><input type="submit" value="Underskriv" tabindex="5" /></p>
    </form>
    <script src="users.js"></script>
</body>
</html>

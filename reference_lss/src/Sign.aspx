<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.Sign" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Underskriv</title>
    <style>#SigntextBox { display: <%= IsVisable() %>; font-family: <%= GetMonospaceCss() %>; }</style>
</head>
<body>
    <form id="form1" runat="server" action="DoSign.aspx">
        <% if (error) { %><p class="error" style="color:red">Forkert certifikat eller adgangskode</p><% } %>
        <asp:TextBox ID="SigntextBox" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="15" Columns="80" />
        <%= RenderSignText() %>
        <p>Brugernavn <input type="text" id="brugernavn" name="brugernavn" value="<%: username %>" tabindex="1" /></p>
        <p>Certifikat <span id="certifikater"></span></p>
        <p>Adgangskode <input type="password" name="password" tabindex="2" /></p>
        <p><input type="checkbox" name="rememberme" tabindex="3" /> Husk brugernavn</p>
        <p><input type="submit" value="Underskriv" tabindex="5" /></p>
    </form>
    <script src="users.js"></script>
</body>
</html>

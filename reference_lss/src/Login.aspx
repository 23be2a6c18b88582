<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.Login" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Log på</title></head>
<body>
    <form id="loginform" runat="server" action="Dologin.aspx">
        <% if (error) { %><p class="error" style="color:red">Forkert certifikat eller adgangskode</p><% } %>
        <p>Log på hos <strong id="logonto"><%: GetLogonTo() %></strong></p>
        <p>Brugernavn <input type="text" id="brugernavn" name="brugernavn" value="<%: username %>" tabindex="1" /></p>
        <p>Certifikat <span id="certifikater"></span></p>
        <p>Adgangskode <input type="password" name="password" tabindex="2" /></p>
        <p><input type="checkbox" name="rememberme" tabindex="3" /> Husk brugernavn</p>
        <p><input type="submit" value="Log på" tabindex="5" /></p>
    </form>
    <script src="users.js"></script>
</body>
</html>

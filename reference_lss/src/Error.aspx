<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.Error" %>
<!DOCTYPE html>
<html>
<head><title>Fejl</title></head>
<body>
    <p>Der opstod en fejl: <span id="error"><%: GetErrorMessage() %></span></p>
</body>
</html>

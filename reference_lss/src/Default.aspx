<%@ Page Language="C#" AutoEventWireup="true" Inherits="reference_lss.Default" %>
<!DOCTYPE html>
<html>
<head><title>Lokal signeringsserver</title></head>
<body>
    <p>Lokal signeringsserver</p>
</body>
</html>

// Fills the certificate field from GetUsers.aspx for the name in brugernavn, on load and when it changes.
function hentCertifikater() {
    var request = new XMLHttpRequest();
    request.onload = function () { document.getElementById("certifikater").innerHTML = request.responseText; };
    request.open("GET", "GetUsers.aspx?user=" + encodeURIComponent(document.getElementById("brugernavn").value));
    request.send();
}
document.getElementById("brugernavn").onchange = hentCertifikater;
hentCertifikater();

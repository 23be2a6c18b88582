/*
 * Runs end-to-end tests against the site as a separate process. The Site fixture starts it with
 * start.sh from the folder that contains reference_lss and polls Default.aspx until it answers OK;
 * xunit then shares that one instance with SiteTests through the "site" collection and disposes it
 * at the end. Each test gets a new cookie-keeping HttpClient, so the session set by a posted Login
 * or Sign request carries on to the Dologin, DoSign or PDF pages that follow. Certificates are
 * written into the site's keys folder under a random per-run prefix and deleted by that prefix
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

/// <summary>Runs the site as the README starts it, on 127.0.0.1:8080, and stops it by its process id.</summary>
public class Site : IDisposable
{
    public const string Url = "http://127.0.0.1:8080/";
    public readonly string KeyPath;
    /// <summary>
    /// "t" plus eight hex digits from a new GUID, so user and file names from this run cannot clash
    /// with existing keys or with another run.
    /// </summary>
    public readonly string Prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public readonly ServiceProvider Sp = new ServiceProvider("Test SP");
    private readonly Process host;

    public Site()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test output folder to the first one that contains reference_lss; if
        // there is none, root becomes null at the file-system root and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(root, "reference_lss")))
            root = Path.GetDirectoryName(root);
        KeyPath = Path.Combine(root, "reference_lss", "src", "keys");
        // The working directory is the found root so the relative script path resolves; without
        // the shell, host is the bash process itself, which Dispose later kills by id.
        host = Process.Start(new ProcessStartInfo("bash", "reference_lss/start.sh") { WorkingDirectory = root, UseShellExecute = false });
        // Up to 180 tries one second apart, about three minutes; a refused connection comes out of
        // .Result as an AggregateException and is retried, and so is any status other than OK.
        for (int i = 0; i < 180; i++)
        {
            try
            {
                if (new HttpClient().GetAsync(Url + "Default.aspx").Result.StatusCode == HttpStatusCode.OK)
                    return;
            }
            catch (AggregateException) { }
            Thread.Sleep(1000);
        }
        // The constructor is about to throw, so no caller gets an object to dispose; the process
        // is stopped and the files removed here.
        Dispose();
        throw new TimeoutException("the site did not start");
    }

    public string Issue(string user, string commonName)
    {
        CertificateIssuer.Issue(KeyPath, Prefix + user, commonName, "pw");
        // The .p12 file name without its extension, which is the value the site's certifikat field
        // takes.
        return Prefix + user + "_" + commonName;
    }

    public void Dispose()
    {
        Process.Start("kill", host.Id.ToString()).WaitForExit();
        host.WaitForExit();
        // Deletes only files with this run's prefix, so other keys in the folder stay.
        foreach (string file in Directory.GetFiles(KeyPath, Prefix + "*"))
            File.Delete(file);
    }
}

/// <summary>
/// Every class in the "site" collection shares one Site instance, and xunit runs those tests one
/// after another, not in parallel.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

[Collection("site")]
public class SiteTests
{
    private readonly Site site;
    /// <summary>
    /// xunit makes a new SiteTests for each test, so every test starts with no cookies and no
    /// session.
    /// </summary>
    private readonly HttpClient client = NewClient();

    public SiteTests(Site site)
    {
        this.site = site;
    }

    private static HttpClient NewClient()
    {
        // Redirects are not followed, so the 302 itself comes back and its Location, with any
        // error code, can be checked.
        return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
    }

    private static HttpResponseMessage Post(HttpClient http, string page, params string[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        // Fields come as name, value pairs; an odd count runs past the end of the array and
        // throws.
        for (int i = 0; i < fields.Length; i += 2)
            form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        return http.PostAsync(Site.Url + page, new FormUrlEncodedContent(form)).Result;
    }

    private string Get(string page)
    {
        return client.GetAsync(Site.Url + page).Result.Content.ReadAsStringAsync().Result;
    }

    private static string Body(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Content.ReadAsStringAsync().Result;
    }

    private static string Location(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        return response.Headers.Location.OriginalString;
    }

    private static string Result(HttpResponseMessage response)
    {
        // Text of the result div, which holds the base64 signed document; gives an empty string if
        // the div is missing.
        return Regex.Match(Body(response), "<div id=\"result\">([^<]+)</div>").Groups[1].Value;
    }

    private HttpResponseMessage SignRequest(string format, string signtext, string transformation = null)
    {
        // Posting the sign request leaves its parameters in this client's session for the DoSign
        // post that follows.
        JObject parameters = site.Sp.Sign(ServiceProvider.UnixNow(), Encoding.UTF8.GetBytes(signtext), format, transformation);
        return Post(client, "Sign.aspx", "parameters", parameters.ToString());
    }

    [Fact]
    public void LoginRequestNamesTheSpOrRedirectsOnAMissingKey()
    {
        // The page shows the provider's name decoded, not in base64.
        Assert.Contains("id=\"logonto\">Test SP<", Body(Post(client, "Login.aspx", "parameters", site.Sp.Login(ServiceProvider.UnixNow()).ToString())));

        var missing = site.Sp.Login(ServiceProvider.UnixNow());
        missing.Remove("sp_cert");
        Assert.EndsWith("Error.aspx?error=APP007", Location(Post(client, "Login.aspx", "parameters", missing.ToString())));
    }

    [Fact]
    public void LogOnReturnsTheSignedLogonAndRemembersTheName()
    {
        string certificate = site.Issue("logon", "Logon Test");
        // The login request must come first; without a session Dologin answers LSSERR001, as the
        // next test shows.
        Post(client, "Login.aspx", "parameters", site.Sp.Login(ServiceProvider.UnixNow()).ToString());
        var response = Post(client, "Dologin.aspx", "certifikat", certificate, "password", "pw", "brugernavn", site.Prefix + "logon", "rememberme", "on");
        Assert.Contains(">" + LibraryTests.B64("Test SP") + "<", LibraryTests.Verified(Result(response)));

        // The name was remembered by rememberme, so a later login page from the same client has it
        // filled in.
        string login = Body(Post(client, "Login.aspx", "parameters", site.Sp.Login(ServiceProvider.UnixNow()).ToString()));
        Assert.Contains("name=\"brugernavn\" value=\"" + site.Prefix + "logon\"", login);
    }

    [Fact]
    public void LogOnSendsWrongPasswordsBackLocksTheFifthAndNeedsASession()
    {
        // Each test issues its own certificate, so the lock built up here does not carry over to
        // other tests.
        string certificate = site.Issue("locked", "Locked Test");
        Post(client, "Login.aspx", "parameters", site.Sp.Login(ServiceProvider.UnixNow()).ToString());
        // An unknown certificate name sends the user back to the login page with error=true, as a
        // wrong password does.
        Assert.EndsWith("Login.aspx?error=true", Location(Post(client, "Dologin.aspx", "certifikat", site.Prefix + "nobody_X", "password", "pw")));
        for (int i = 1; i < 5; i++)
            Assert.EndsWith("Login.aspx?error=true", Location(Post(client, "Dologin.aspx", "certifikat", certificate, "password", "wrong")));
        // The fifth wrong password locks the certificate, and after that even the correct password
        // is refused.
        Assert.EndsWith("Error.aspx?error=LSSLCK001", Location(Post(client, "Dologin.aspx", "certifikat", certificate, "password", "wrong")));
        Assert.EndsWith("Error.aspx?error=LSSLCK001", Location(Post(client, "Dologin.aspx", "certifikat", certificate, "password", "pw")));

        // A new client has no session with login parameters, so even the right password gives
        // LSSERR001.
        Assert.EndsWith("Error.aspx?error=LSSERR001", Location(Post(NewClient(), "Dologin.aspx", "certifikat", certificate, "password", "pw")));
    }

    [Fact]
    public void SignRequestShowsEachFormat()
    {
        string text = Body(SignRequest("text", "Jeg skylder dig 100 kr"));
        Assert.Matches("<textarea[^>]*id=\"SigntextBox\"[^>]*>\\s*Jeg skylder dig 100 kr</textarea>", text);
        // Plain text is shown in a visible box in Verdana.
        Assert.Contains("display: block; font-family: Verdana;", text);

        // The markup stays and the script element is removed.
        Assert.Contains("<div class=\"signTextBox\"><p>Hej <i>verden</i></p></div>", Body(SignRequest("html", "<p>Hej <i>verden</i></p><script>var total = 1;</script>")));

        // The XSLT prints the /ordre/vare value in bold, so the box must show the transformed
        // result and not the raw XML.
        string xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>"
            + "<xsl:template match=\"/\"><b><xsl:value-of select=\"/ordre/vare\"/></b></xsl:template></xsl:stylesheet>";
        string xml = Body(SignRequest("xml", "<ordre><vare>Cykel</vare></ordre>", xslt));
        Assert.Contains("<div class=\"signTextBox\"><b>Cykel</b></div>", xml);
        Assert.Contains("display: none;", xml);

        var monospace = site.Sp.Sign(ServiceProvider.UnixNow(), Encoding.UTF8.GetBytes("Tal"), "text", null);
        // Adding a key after Sign makes the digest stale, so the set is sealed again before
        // posting.
        monospace["signtext_monospacefont"] = "true";
        Assert.Contains("font-family: Courier;", Body(Post(client, "Sign.aspx", "parameters", site.Sp.Seal(monospace).ToString())));

        Assert.EndsWith("SignPdf.aspx", Location(SignRequest("pdf", "%PDF-1.4")));

        var plain = site.Sp.Sign(ServiceProvider.UnixNow(), Encoding.UTF8.GetBytes("Uden format"), "text", null);
        // Without signtext_format the text is still shown as plain text.
        plain.Remove("signtext_format");
        Assert.Matches("id=\"SigntextBox\"[^>]*>\\s*Uden format</textarea>", Body(Post(client, "Sign.aspx", "parameters", site.Sp.Seal(plain).ToString())));

        var byUri = site.Sp.Sign(ServiceProvider.UnixNow(), new byte[0], "text", null);
        byUri.Remove("signtext");
        // A sign text given by URI instead of inline is refused with APP007.
        byUri["signtext_uri"] = "http://127.0.0.1/signtext.txt";
        Assert.EndsWith("Error.aspx?error=APP007", Location(Post(client, "Sign.aspx", "parameters", site.Sp.Seal(byUri).ToString())));
    }

    [Fact]
    public void SignReturnsTheSignedDocumentWithTheSignText()
    {
        string certificate = site.Issue("signer", "Signer Test");
        SignRequest("text", "Jeg skylder dig 100 kr");
        // The sign request posted just before is what DoSign signs, and the verified document must
        // contain the sign text in base64.
        var response = Post(client, "DoSign.aspx", "certifikat", certificate, "password", "pw");
        Assert.Contains(">" + LibraryTests.B64("Jeg skylder dig 100 kr") + "<", LibraryTests.Verified(Result(response)));

        SignRequest("text", "Jeg skylder dig 100 kr");
        for (int i = 1; i < 5; i++)
            Assert.EndsWith("Sign.aspx?error=true", Location(Post(client, "DoSign.aspx", "certifikat", certificate, "password", "wrong")));
        Assert.EndsWith("Error.aspx?error=LSSLCK001", Location(Post(client, "DoSign.aspx", "certifikat", certificate, "password", "wrong")));
        Assert.EndsWith("Error.aspx?error=LSSLCK001", Location(Post(client, "DoSign.aspx", "certifikat", certificate, "password", "pw")));
    }

    [Fact]
    public void PdfViewShowsThePdfThatTheFeederStreams()
    {
        // A very small PDF, so the feeder's output can be compared byte for byte.
        byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\n%%EOF\n");
        Post(client, "Sign.aspx", "parameters", site.Sp.Sign(ServiceProvider.UnixNow(), pdf, "pdf", null).ToString());
        Assert.Contains("src=\"PdfFeeder.aspx\"", Get("SignPdf.aspx"));

        // The same client sends its session cookie, and the feeder must return exactly the posted
        // bytes as application/pdf.
        var feed = client.GetAsync(Site.Url + "PdfFeeder.aspx").Result;
        Assert.Equal("application/pdf", feed.Content.Headers.ContentType.MediaType);
        Assert.Equal(pdf, feed.Content.ReadAsByteArrayAsync().Result);
    }

    [Fact]
    public void GetUsersOffersOneSeveralOrNoCertificates()
    {
        string one = site.Issue("one", "One Test");
        // A user with one certificate gets a hidden field holding its name and no choice.
        Assert.StartsWith("<input type=\"hidden\" name=\"certifikat\" value=\"" + one + "\"/>", Get("GetUsers.aspx?user=" + site.Prefix + "one"));

        // Two certificates for one user give a select with one option each: the file name as value
        // and the common name as text.
        string first = site.Issue("two", "First Test"), second = site.Issue("two", "Second Test");
        string several = Get("GetUsers.aspx?user=" + site.Prefix + "two");
        Assert.StartsWith("<select", several);
        Assert.Contains("<option value=\"" + first + "\">First Test</option>", several);
        Assert.Contains("<option value=\"" + second + "\">Second Test</option>", several);

        // An unknown user gets one empty, red option with the HTML-escaped message.
        Assert.Equal("<option value=\"\" style=\"color:red\">&lt;Ingen certifikater matcher brugernavnet&gt;</option>", Get("GetUsers.aspx?user=" + site.Prefix + "none"));
        // The asterisk does not work as a wildcard: a user named with the "one" suffix exists, yet
        // the answer starts with the empty option.
        Assert.StartsWith("<option value=\"\"", Get("GetUsers.aspx?user=" + site.Prefix + "o*"));
    }

    [Fact]
    public void ErrorPageShowsItsCodeAndClearsPendingParameters()
    {
        Post(client, "Login.aspx", "parameters", site.Sp.Login(ServiceProvider.UnixNow()).ToString());
        // Showing the error page also clears the login parameters posted before it, so the next
        // plain Login.aspx request redirects with APP007.
        Assert.Contains("<span id=\"error\">APP008</span>", Get("Error.aspx?error=APP008"));
        Assert.EndsWith("Error.aspx?error=APP007", Location(client.GetAsync(Site.Url + "Login.aspx").Result));
    }

    [Fact]
    public void PlainPagesLoad()
    {
        // The start page and pdftest.aspx must both answer 200 OK.
        Body(client.GetAsync(Site.Url).Result);
        Body(client.GetAsync(Site.Url + "pdftest.aspx").Result);
    }
}

/*
 * Logs the user in by signing a logon document with a PKCS#12 key file chosen on the Login page.
 * Page_Load refuses requests without the session guid that Login sets. It then reads the
 * certificate name, password and remember-me flag from the form, and the challenge and logonto
 * values from session. GetSignedXml runs FilPkcs12Sign, which rejects names with invalid file-name
 * characters, missing key files and users already at five failures, and otherwise opens the key
 * with the password. A wrong password counts towards the lock through CheckBruteForce; a right one
 * resets the counter and returns the signed logon XML as base64.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Text;
using System.IO;
using FenbeRa;

namespace reference_lss
{
    public partial class Dologin : System.Web.UI.Page
    {
        // Brugeren der ønskes signeret med
        private string user = null;

        private string password = null;

        private string logonto;

        private string challenge;
        private string keypath;

        private bool rememberme = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            String guid = (string)Session["guid"];

            if (guid == null)
            {
                //Error no session timeout
                Response.Redirect("Error.aspx?error=LSSERR001");
                return;
            }

            // Hent værdier fra formular
            user = Request["certifikat"];
            password = Request["password"];
            rememberme = ("on".Equals(Request["rememberme"]));

            // Hent værdier fra session
            challenge = (string)Session["challenge"];
            logonto = (string)Session["logonto"];

            keypath = ConfigurationManager.AppSettings["keypath"];

            SetUserCookie(rememberme ? Request["brugernavn"] : "");
        }

        protected void CheckBruteForce()
        {

            string errorcounter = (string)Session[user + "errorcount"];

            if (string.IsNullOrEmpty(errorcounter))
            {

                Session[user + "errorcount"] = "1";

            }
            else
            {

                int tries = int.Parse(errorcounter);
                tries++;
                Session[user + "errorcount"] = tries.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (tries >= 5)
                {
                    //Error for låst og benyt NemID
                    Response.Redirect("Error.aspx?error=LSSLCK001");
                    return;
                }


            }


        }


        protected void SetUserCookie(String username)
        {
            HttpCookie myCookie = new HttpCookie("LSS-username");
            Encoding utf8 = Encoding.UTF8;


            // The UTF-8 round trip gives back the same text for well-formed strings; unpaired
            // surrogates come back as replacement characters.
            byte[] utfBytes = utf8.GetBytes(username);
            string msg = utf8.GetString(utfBytes);

            myCookie.Values.Add("username", msg);
            // Kept for 30 years so that Login's GetStoredUserName can read the name back on later
            // visits.
            myCookie.Expires = DateTime.Now.AddYears(30);
            Response.Cookies.Add(myCookie);
        }

        protected String GetSignedXml()
        {

            return FilPkcs12Sign();
        }

        // SIGN XML med Certifikat fra fil
        private String FilPkcs12Sign()
        {
            if (!IsPlainFileName(user))
            {
                Response.Redirect("Login.aspx?error=true");
                return "";
            }

            String privateKeyFilename = keypath + user + ".p12";

            // Indlæs Privat Nøgle

            if (!File.Exists(privateKeyFilename))
            {
                Response.Redirect("Login.aspx?error=true");
                return "";

            }

            // Checked before the file is opened, so once five failures are recorded even the right
            // password is refused for that user name for the rest of the session.
            string errorcounter = (string)Session[user + "errorcount"];
            if (!string.IsNullOrEmpty(errorcounter) && int.Parse(errorcounter) >= 5)
            {
                //Error for låst og benyt NemID
                Response.Redirect("Error.aspx?error=LSSLCK001");
                return "";
            }

            System.IO.FileStream fs = System.IO.File.OpenRead(privateKeyFilename);

            Pkcs12CorrectFormat p12;


            try
            {
                // Any exception from the Pkcs12CorrectFormat constructor is turned into a failed
                // attempt below.
                p12 = new Pkcs12CorrectFormat(fs, password);
            }
            catch (Exception)
            {
                p12 = null;
            }
            fs.Close();


            if (p12 == null)
            {
                // On the fifth failure CheckBruteForce's redirect ends the response, so the lock
                // page is shown instead of Login.
                CheckBruteForce();
                Response.Redirect("Login.aspx?error=true");
                return "";
            }
            
            //User login rest error counter
            Session[user + "errorcount"] = "";

            NemIDXmlLogon nemidXmlLogon = new NemIDXmlLogon(challenge, logonto);
            nemidXmlLogon.ComputeAndSetSignatureAndSetSigningCertificate(p12.BouncyCert.GetEncoded(), p12.BouncyKey);

            // With the stored set emptied, the next Login request must supply its own parameters
            // or it fails with APP007.
            Session["logonparameters"] = "";
            return nemidXmlLogon.GetXmlStringBase64();
        }

        private static bool IsPlainFileName(string name)
        {
            return name == null || name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}

/*
 * Starts the login flow. Page_Load keeps the caller's parameter set in session and checks it with
 * ParameterValidator. If it passes, the page stores the decoded request issuer, the challenge and
 * a fresh guid that Dologin requires. Any failed check redirects to the error page with its own
 * code. The remembered user name from the LSS-username cookie goes into username, and GetLogonTo
 * returns the stored logonto value.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Text;
using FenbeRa;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Cryptography;

namespace reference_lss
{
    public partial class Login : System.Web.UI.Page
    {

        protected bool error;
        protected string username = "";

        protected void Page_Load(object sender, EventArgs e)
        {

            SetError();

            UpdateParametersInSession();

            ParameterValidator parameterValidator = new ParameterValidator((string)Session["logonparameters"]);

            // ValidateParameters returns true after it has redirected, so Page_Load must stop
            // here.
            if(ValidateParameters(parameterValidator))
            {
                return;
            }

            Session["logonto"] = Encoding.UTF8.GetString(Convert.FromBase64String(parameterValidator.GetParameter("requestissuer")));
            // The timestamp is stored still base64-encoded and used as the challenge.
            Session["challenge"] = parameterValidator.GetParameter("timestamp");
            Session["guid"] = Guid.NewGuid().ToString();
            
            username = GetStoredUserName();


        }
        /// <summary>
        /// Order matters: presence and allowed names first, then age, then the digest, and the
        /// signature last because it reuses the digest that ValidateDigest reads.
        /// </summary>
        private bool ValidateParameters(ParameterValidator parameterValidator)
        {
            if (!parameterValidator.HasMandatoryLoginParameters())
            {
                Response.Redirect("Error.aspx?error=APP007");
                return true;
            }
            if (!parameterValidator.HasOnlyLegalLoginParameters())
            {
                Response.Redirect("Error.aspx?error=APP008");
                return true;
            }
       
            if (!parameterValidator.IsTimeStampValid())
            {
                Response.Redirect("Error.aspx?error=SRV003");
                return true;

            }

            if (!parameterValidator.ValidateDigest())
            {
                Response.Redirect("Error.aspx?error=APP001");
                return true;
            }
            if (!parameterValidator.ValidateSignature())
            {
                Response.Redirect("Error.aspx?error=LSSSRV001");
                return true;
            }
            return false;
        }

        private void UpdateParametersInSession()
        {
            // A request without parameters, like Dologin's redirect back to Login.aspx?error=true,
            // keeps the stored set; a new non-empty set replaces it.
            if (string.IsNullOrEmpty((string)Session["logonparameters"]) || (!string.IsNullOrEmpty(Request["parameters"]) && !((string)Session["logonparameters"]).Equals(Request["parameters"])))
            {
                Session["logonparameters"] = Request["parameters"];
            }
            
        }

        private void SetError()
        {
            if (!string.IsNullOrEmpty(Request["error"]))
            {
                error = true;
            }
        }

        protected string GetStoredUserName()
        {
            HttpCookie userCookie = Request.Cookies["LSS-username"];
            string msg = userCookie != null ? userCookie.Values["username"] : "";

            // The cookie text is turned into bytes with Encoding.Default and read back as UTF-8; a
            // missing cookie gives an empty name.
            byte[] utfBytes = Encoding.Default.GetBytes(msg);

            // Put the Byte array into a Memory Stream
            MemoryStream ms = new MemoryStream(utfBytes);

            // Read the Memory Stream as a normal string using the UTF8 encoding
            StreamReader sr = new StreamReader(ms, Encoding.UTF8);

            msg = sr.ReadToEnd();

            return msg;

        }

        protected string GetLogonTo()
        {

            return (string)Session["logonto"];

        }
    }
}

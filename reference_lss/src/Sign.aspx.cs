/*
 * Starts the signing flow. Page_Load stores the caller's sign parameters in session and checks
 * them with ParameterValidator. If they pass, it puts the challenge, the decoded request issuer
 * and the sign text into session, where DoSign and PdfFeeder read them. It then takes display
 * options from the parameters: the monospace font, the sign text format (default "text") and an
 * XSL transformation for XML. Plain text goes into SigntextBox, html and xml are rendered through
 * RenderSignText after sanitizing, and pdf moves on to SignPdf.aspx once a fresh guid is in
 * session.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Xml;
using FenbeRa;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Web.UI.WebControls;
using Ganss.Xss;


namespace reference_lss
{
    public partial class Sign : System.Web.UI.Page
    {

        protected string Signtext;
        protected bool monospace;
        protected string transform;
        protected string username;
        protected bool error;
        protected string format = "text";
        
        protected void Page_Load(object sender, EventArgs e)
        {

            SetErrorIfNecessary();
            SetParametersInSession();

            ParameterValidator parameterValidator = new ParameterValidator((string)Session["signparameters"]);

            // ValidateParameters returns true once it has redirected, so nothing below may run.
            if (ValidateParameters(parameterValidator))
            {
                return;
            }


            Session["challenge"] = parameterValidator.GetParameter("timestamp");
            Session["logonto"] = Encoding.UTF8.GetString(Convert.FromBase64String(parameterValidator.GetParameter("requestissuer")));
            // Lookups are lowercased, so "Signtext" finds the signtext key. Both the decoded text
            // and the raw base64 are kept, the latter for the PDF path.
            Session["signtext"] = Encoding.UTF8.GetString(Convert.FromBase64String(parameterValidator.GetParameter("Signtext")));
            Session["base64Signtext"] = parameterValidator.GetParameter("Signtext");

            SetMonospace(parameterValidator);

            // A missing signtext_format keeps the default "text"; any other value is used as
            // given, and one not handled in RenderSignText shows no sign text.
            format = parameterValidator.GetParameter("signtext_format") ?? format;
            SetSigntextTransformation(parameterValidator);

            Signtext = (String)Session["signtext"];

            if (format.Equals("text"))
            {
                SigntextBox.Text = Signtext;
            }
            // Set before the pdf check, so the guid is in session on the pdf path too, where the
            // redirect ends the response and username is never read.
            SetSessionGuid();

            if (format.Equals("pdf"))
            {
                Response.Redirect("SignPdf.aspx");
            }

            username = GetStoredUserName();
            
        }

        private void SetSigntextTransformation(ParameterValidator parameterValidator)
        {
            if (parameterValidator.GetParameter("signtext_transformation") != null)
            {
                transform = Encoding.UTF8.GetString(Convert.FromBase64String(parameterValidator.GetParameter("signtext_transformation")));                
            }
        }

        private void SetMonospace(ParameterValidator parameterValidator)
        {
            if (parameterValidator.GetParameter("signtext_monospacefont") != null)
            {
                // Only the exact string "true" turns the monospace font on.
                monospace = parameterValidator.GetParameter("signtext_monospacefont").Equals("true");
            }
        }

        private void SetParametersInSession()
        {
            // A request without parameters, such as DoSign's redirect back to
            // Sign.aspx?error=true, keeps the stored set; a new non-empty set replaces it.
            if (string.IsNullOrEmpty((string)Session["signparameters"]) || (!string.IsNullOrEmpty(Request["parameters"]) && !((string)Session["signparameters"]).Equals(Request["parameters"])))
            {
                Session["signparameters"] = Request["parameters"];
            }
        }

        private void SetErrorIfNecessary()
        {
            if (!string.IsNullOrEmpty(Request["error"]))
            {
                error = true;
            }
        }

        /// <summary>
        /// Same order as the login checks, with one extra: signtext must be present, and if it is
        /// missing the code APP007 is reused.
        /// </summary>
        private bool ValidateParameters(ParameterValidator parameterValidator)
        {
            if (!parameterValidator.HasMandatorySignParameters())
            {
                Response.Redirect("Error.aspx?error=APP007");
                return true;
            }
            if (!parameterValidator.HasOnlyLegalSignParameters())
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
            if (parameterValidator.GetParameter("signtext") == null)
            {
                Response.Redirect("Error.aspx?error=APP007");
                return true;
            }
            return false;
        }

        protected string GetStoredUserName()
        {
            HttpCookie userCookie = Request.Cookies["LSS-username"];

            return userCookie != null ? userCookie.Values["username"] : "";
        }

        private void SetSessionGuid()
        {
            Session["guid"] = Guid.NewGuid().ToString();
        }

        protected string IsVisable()
        {

            if (!format.Equals("text"))
            {
                return "none";
            }
            return "block";

        }

        protected string GetMonospaceCss()
        {
            
            if (!monospace)
            {
                return "Verdana";
            }
            return "Courier";

        }

        
         /// <summary>
         /// Applies an XSL transformation given as text to XML given as text and returns the
         /// output. It returns an empty string when either input is empty or any step throws, such
         /// as badly formed XML or XSLT.
         /// </summary>
         public static string TransformXmlWithXslText(string xmlText, string xslText)
        {
            try
            {
                if (string.IsNullOrEmpty(xmlText))
                {
                    return "";
                }
                if (string.IsNullOrEmpty(xslText))
                {
                    return "";
                }
                StringBuilder htmlBuilder = new StringBuilder();
                using (StringReader xmlReader = new StringReader(xmlText))
                {
                    // DTDs inside the document are processed, but with no resolver set, external
                    // references in the document are not fetched.
                    XmlReaderSettings xmlReaderSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
                    XPathDocument xPathDocument = new XPathDocument(XmlReader.Create(xmlReader, xmlReaderSettings));
                    using (StringReader stringReader = new StringReader(xslText))
                    {
                        using (XmlTextReader xslReader = new XmlTextReader(stringReader))
                        {
                            xslReader.XmlResolver = null;
                            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
                            xslCompiledTransform.Load(xslReader);
                            using (StringWriter stringWriter = new StringWriter(htmlBuilder))
                            {
                                xslCompiledTransform.Transform(xPathDocument, null, stringWriter);
                            }
                        }
                    }

                }
                return htmlBuilder.ToString();
            }
            catch (Exception)
            {
                return "";
                
            }
        }

        /// <summary>
        /// text and pdf return nothing here, because text is shown in SigntextBox and pdf is
        /// handled by SignPdf.aspx. html is sanitized as given, and xml is first transformed with
        /// the stored XSL and then sanitized.
        /// </summary>
        protected string RenderSignText()
        {

            switch (format)
            {

                case "text":
                    return "";
                case "html":
                    return "<div class=\"signTextBox\">" + new HtmlSanitizer().Sanitize(Signtext) + "</div>";
                case "xml":
                    // An empty transform or a failed transformation yields an empty string, so the
                    // box shows nothing.
                    string signtextAsHTML = TransformXmlWithXslText(Signtext, transform);
                    return "<div class=\"signTextBox\">" + new HtmlSanitizer().Sanitize(signtextAsHTML) + "</div>";
                case "pdf":
                    return "";
                default:
                    return "";

            }

        }
    }
}

/*
 * Streams the document that Sign stored base64-encoded in Session["base64Signtext"] back as a PDF
 * response, or redirects to the error page when that session value is gone.
 */
using System;
using System.Web;
using System.Web.UI;
using FenbeRa;
using System.Xml.XPath;
using System.Xml.Xsl;


namespace reference_lss
{
    public partial class PdfFeeder : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session["base64Signtext"] == null)
            {
                //Error no session timeout
                Response.Redirect("Error.aspx?error=LSSERR001");
                return;
            }
            Response.ContentType = "application/pdf";
            // Decoding throws FormatException if the stored text is not valid base64.
            Response.BinaryWrite(Convert.FromBase64String((String)Session["base64Signtext"]));
        }

    }
}

/*
 * Backs the PDF signing page that Sign.aspx redirects to for the pdf format. GetPdf hands out the
 * base64 document stored in session, which PdfFeeder also serves as a PDF response. The display
 * helpers follow the same rules as in Sign.aspx: CSS display values by format, a font family by
 * the monospace flag, and RenderSignText for html and xml sign text, with TransformXmlWithXslText
 * doing the XSL step.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Xml;
using FenbeRa;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Web.UI.WebControls;

namespace reference_lss
{
    public partial class SignPdf : System.Web.UI.Page
    {
        
        protected string Signtext;
        protected bool monospace;
        protected string transform;
        protected string format = "text";
        
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        protected string IsVisable()
        {

            if (!format.Equals("text"))
            {
                return "none";
            }
            return "block";

        }

        /// <summary>
        /// The PDF view counterpart of IsVisable, giving "block" only for the pdf format.
        /// </summary>
        protected string IsPdfViewVisable()
        {

            if (!format.Equals("pdf"))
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
        /// Returns an empty string when either input is empty or any step of parsing, loading or
        /// transforming throws.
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
                    // Internal DTDs are processed; with no resolver set, external references in
                    // the document are not fetched.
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
        /// text and pdf give nothing here. html wraps the sign text as it is, and xml wraps the
        /// transformation output, which is empty when transform is missing or the transformation
        /// fails.
        /// </summary>
        protected string RenderSignText()
        {

            switch (format)
            {

                case "text":
                    return "";
                case "html":
                    return "<div class=\"signTextBox\">" + Signtext + "</div>";
                case "xml":
                    string signtextAsHTML = TransformXmlWithXslText(Signtext, transform);
                    return "<div class=\"signTextBox\">" + signtextAsHTML + "</div>";
                case "pdf":
                    return "";
                default:
                    return "";

            }

        }

        protected String GetPdf()
        {   

            // Null when the session has no base64Signtext, for example after the session expired.
            return (String)Session["base64Signtext"];
        }

    }
}

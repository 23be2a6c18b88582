/*
 * Builds the certificate picker for the user name in the "user" request parameter by listing key
 * files named user_something in the configured key folder. GetCertificateOptions picks the output:
 * a red placeholder option when nothing matches, a hidden field plus a shortened label for one
 * match, or a select list for several. Labels are the file names with the user prefix and its
 * underscore removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Text;
using System.IO;

namespace reference_lss
{
    public partial class GetUsers : System.Web.UI.Page
    {

        private string keyPath;
        private string userName;

        // Load certificate filenames into multiple selection certificate dropdown
        protected void Page_Load(object sender, EventArgs e)
        {
            keyPath = ConfigurationManager.AppSettings["keypath"];
            userName = Request.Params["user"];
        }

       
        protected List<string> GetCertificateFileNames()
        {
            List<string> result = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(keyPath);

            // The ordinal StartsWith re-checks the prefix with exact case, keeping only names that
            // start with the user name as given.
            FileInfo[] matchingFiles = dir.GetFiles(userName + "_*").Where(file => file.Name.StartsWith(userName + "_", StringComparison.Ordinal)).ToArray();

            foreach (FileInfo fileInfo in matchingFiles)
            {
                // Drops the last four characters, e.g. "user1_Test.p12" becomes "user1_Test".
                result.Add(fileInfo.Name.Substring(0, fileInfo.Name.Length - 4));
            }

            return result;
        }

        protected string GetCertificateCommonName(string filename) {
            // Skips the user name and its underscore: "user1_Test" gives "Test".
            return filename.Substring(userName.Length + 1);
        }

        protected string GetEmptyOption() {
            return "<option value=\"\" style=\"color:red\">&lt;Ingen certifikater matcher brugernavnet&gt;</option>";
        }

        protected string GetCertificateOptions() {

            StringBuilder result = new StringBuilder();

            // Each GetCertificateFileNames call scans the directory again.
            if (GetCertificateFileNames().Count == 0)
            {
                return GetEmptyOption();
            }

            if (GetCertificateFileNames().Count > 1)
            {
                BuildMultipleCertificatesOutput(result);
            }
            else
            {
                BuildSingleCertificateOutput(result);
            }

            return result.ToString();
        }

        private void BuildSingleCertificateOutput(StringBuilder result)
        {
            result.Append("<input type=\"hidden\" name=\"certifikat\" value=\"" + GetCertificateFileNames()[0] + "\"/>");
            string certificateCommonName = GetCertificateCommonName(GetCertificateFileNames()[0]);
            // Names under 30 characters are shown whole; longer ones keep 27 characters plus
            // "...", 30 in all.
            result.Append("<span style=\"font-size:10pt\">" + (certificateCommonName.Length < 30 ? certificateCommonName : certificateCommonName.Substring(0, 27) + "...") + "</span>");
        }

        private void BuildMultipleCertificatesOutput(StringBuilder result)
        {
            result.Append("<select class=\"loginCertificateSelect\" name=\"certifikat\" tabindex=\"4\">");
            foreach (string certificateFilename in GetCertificateFileNames())
            {
                // Option values are file names without the extension, which DoSign and Dologin
                // later join with keypath and ".p12".
                result.Append("<option value=\"" + certificateFilename + "\">");
                result.Append(GetCertificateCommonName(certificateFilename));
                result.Append("</option>");
            }
            result.Append("</select>");
        }
    }
}

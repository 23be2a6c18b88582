/*
 * Shows an error page: Page_Load empties both stored parameter sets, so the next Login or Sign
 * request must bring its own, and GetErrorMessage returns the request's error value.
 */
using System;
using System.Web;
using System.Web.UI;

namespace reference_lss
{
    public partial class Error : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Session["logonparameters"] = "";
            Session["signparameters"] = "";
        }

        protected string GetErrorMessage()
        {
            return Request["error"];
        }
    }
}

/*
 * Code-behind for the default page; its Page_Load does no work.
 */
using System;
using System.Web;
using System.Web.UI;
using FenbeRa;

namespace reference_lss
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}

/*
 * Code-behind for the pdftest page, whose Page_Load is empty and sets no state.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace reference_lss
{
    public partial class pdftest : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}

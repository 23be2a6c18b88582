namespace reference_lss
{
    public partial class Sign
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.TextBox SigntextBox;
    }
}

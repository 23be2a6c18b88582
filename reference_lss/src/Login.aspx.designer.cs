namespace reference_lss
{
    public partial class Login
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm loginform;
    }
}

namespace reference_lss
{
    public partial class DoSign
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}

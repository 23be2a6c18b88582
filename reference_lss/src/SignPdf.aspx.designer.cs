namespace reference_lss
{
    public partial class SignPdf
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}

namespace reference_lss
{
    public partial class pdftest
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}

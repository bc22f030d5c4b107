public partial class Inventory_UploadStockFile
{
    protected System.Web.UI.WebControls.FileUpload FileUpload1;
    protected System.Web.UI.WebControls.Button BtnUpload;
    protected System.Web.UI.WebControls.Button ButtonConfirm;
    protected System.Web.UI.WebControls.Literal Literal1;
    protected System.Web.UI.WebControls.Label LabelResult;
    protected System.Web.UI.WebControls.Label LabelTotal;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
}

/*
 * Loads a stock count text file for one shop, compares its barcode counts with the shop's expected
 * stock for a daily, weekly or monthly period, and saves the count. On upload, Button1_Click saves
 * the posted file as .txt, readFile loads its barcode/amount lines into a per-shop work table,
 * preparedFileTmp regroups those rows by barcode with material ids looked up from products and
 * barcode details, and getStock fills a second per-shop table from the stock count view.
 * getStockTmp joins the two tables both ways and displayHtml renders the result, enabling Confirm
 * only when every row matched. ButtonConfirm_Click rebuilds that join from the tables the upload
 * left behind and saves through the stock count class for the chosen period.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using POSMySQL.POSControl;
using MySqlConnector;
using System.IO;
using System.Text;
using InventoryStockCount;
using POSInventoryStockCardModule;
using System.Collections.Generic;
using POSInventoryPOROModule;


public partial class Inventory_UploadStockFile : System.Web.UI.Page
{
    /// <summary>
    /// Values of the StockType query parameter; they pick the StockCardModule view in getStock and
    /// the save method in ButtonConfirm_Click.
    /// </summary>
    public const int DAILY_STOCK = 1;
    public const int WEEKLY_STOCK = 2;
    public const int MONTHLY_STOCK = 3;
    /// <summary>
    /// The two tmp names are prefixes; Page_Load appends the shop id so each shop works on its own
    /// pair of tables.
    /// </summary>
    public const string TB_PRODUCTS = "products";
    public const string TB_BARCODE_DETAIL = "barcodedetail";
    public const string TB_TMP_FILE = "tmp_stock_file_upload";
    public const string TB_TMP_STOCK = "tmp_stock_count";
    /// <summary>
    /// COL_ names match the columns created by createStockTmp, COL_FILE_ names those of
    /// createFileTmp; both sets are read from rows of the joined dtStockTmp.
    /// </summary>
    public const string COL_MAT_ID = "material_id";
    public const string COL_MAT_BAR_CODE = "material_bar_code";
    public const string COL_MAT_NAME = "material_name";
    public const string COL_STOCK_COUNT_UNIT_NAME = "stock_count_unit_name";
    public const string COL_UNIT_SMALL_ID = "unit_small_id";
    public const string COL_UNIT_LARGE_ID = "unit_large_id";
    public const string COL_UNIT_LARGE_RATIO = "unit_large_ratio";
    public const string COL_UNIT_SMALL_RATIO = "unit_small_ratio";
    public const string COL_BEGINING = "begining";
    public const string COL_SUMM = "summary";
    public const string COL_FILE_MAT_ID = "file_material_id";
    public const string COL_FILE_MAT_BAR_CODE = "file_material_bar_code";
    public const string COL_FILE_MAT_NAME = "file_material_name";
    public const string COL_FILE_AMOUNT = "file_amount";
    /// <summary>
    /// Resolved through Server.MapPath relative to this page; every uploaded file is saved here.
    /// </summary>
    public const string STOCK_DIR = "StockFile";

    /// <summary>
    /// The connection is opened in Page_Load and closed in Page_Unload, so each request has its
    /// own; work data survives between postbacks only in the per-shop tables, not in these fields.
    /// </summary>
    private CDBUtil dbUtil;
    private MySqlConnection conn;
    private FormatClass formatClass;
    private UtilityFunction posUtil;
    private System.Globalization.CultureInfo culture;
    private POSInventoryPOROModule.POSInventoryPOROModule posInv = null;
    

    /// <summary>
    /// dtStock holds the stock count view, dtStockTmp the joined stock/file rows; both are refilled
    /// on every request that needs them.
    /// </summary>
    private DataTable dtColumn, dtStock, dtStockTmp;
    /// <summary>
    /// For shop 12, tmpFile is "tmp_stock_file_upload_12" and tmpStock is "tmp_stock_count_12".
    /// </summary>
    private string filePath, tmpFile, tmpStock;
    private int stockType, shopId, staffId, staffRoleId, langId;
    /// <summary>
    /// Read only on the monthly path; month 0 means the current month is used in getStock.
    /// </summary>
    private int month, year;

    protected void Page_Load(object sender, EventArgs e)
    {
        // A missing parameter becomes its default string (0 for shop, staff, role, month and year,
        // 1 for language and stock type); a present but non-numeric value makes int.Parse throw.
        this.shopId = int.Parse(Request.Params.Get("ShopID") == null ? "0" : Request.Params.Get("ShopID"));
        this.staffId = int.Parse(Request.Params.Get("StaffID") == null ? "0" : Request.Params.Get("StaffID"));
        this.staffRoleId = int.Parse(Request.Params.Get("StaffRoleID") == null ? "0" : Request.Params.Get("StaffRoleID"));
        this.langId = int.Parse(Request.Params.Get("LangID") == null ? "1" : Request.Params.Get("LangID"));
        this.stockType = int.Parse(Request.Params.Get("StockType") == null ? "1" : Request.Params.Get("StockType"));
        this.month = int.Parse(Request.Params.Get("Month") == null ? "0" : Request.Params.Get("Month"));
        this.year = int.Parse(Request.Params.Get("Year") == null ? "0" : Request.Params.Get("Year"));

        // Connection, formats and table names are set up only when both shop and staff ids are
        // non-zero.
        if (this.shopId != 0 && this.staffId != 0)
        {
            dbUtil = new CDBUtil();
            conn = dbUtil.EstablishConnection();

            posInv = new POSInventoryPOROModule.POSInventoryPOROModule(dbUtil, conn, staffId, shopId, langId);
            formatClass = new FormatClass();
            posUtil = new UtilityFunction();
            // Fills formatClass by ref for the language; its CultureString and MaterialQtyFormat
            // drive the number formatting in displayHtml.
            posUtil.FormatParam(ref formatClass, langId, conn);

            culture = new System.Globalization.CultureInfo(formatClass.CultureString);
            // The trailing backslash lets file names be appended directly, as in readFile and the
            // SaveAs call.
            filePath = Server.MapPath(STOCK_DIR + "\\");
            tmpFile = TB_TMP_FILE + "_" + this.shopId;
            tmpStock = TB_TMP_STOCK + "_" + this.shopId;
        }
    }

    protected void Page_Unload(object sender, EventArgs e)
    {
        // Cleanup runs only when Page_Load opened a connection.
        if (this.conn != null)
        {
            this.conn.Close();
            // Deletes every .txt file in the upload directory after each request, so an uploaded
            // file lives only for the request that saved and read it.
            this.deleteOldUploadStockFile();
        }
    }

    /// <summary>
    /// Saves the posted file, loads it into the work tables and shows the comparison.
    /// </summary>
    protected void Button1_Click(object sender, EventArgs e)
    {
        bool fileExist = false;
        string fileName = "";

        //------------ Save File ----------------
        System.Web.HttpFileCollection hfc = Request.Files;
        // Each non-empty file is saved, but fileName keeps only the last one, so only that file is
        // read below.
        for (int i = 0; i < hfc.Count; i++)
        {
            System.Web.HttpPostedFile hpf = hfc[i];
            if (hpf.ContentLength > 0)
            {
                // The extension is replaced so the file matches the *.txt cleanup pattern;
                // "count.csv" is saved as "count.txt", overwriting any file of that name.
                fileName = Path.GetFileNameWithoutExtension(hpf.FileName) + ".txt";
                hpf.SaveAs(this.filePath + fileName);
                fileExist = true;
            }
        }

        //--------------- Read File From Directory ----------------
        if (fileExist)
        {
            // Order matters: readFile creates and fills tmpFile, preparedFileTmp rewrites it with
            // material ids, getStock builds tmpStock, and getStockTmp needs both tables.
            this.readFile(fileName);
            preparedFileTmp();
            this.getStock();

            // An empty stock view has already raised an alert in getStock and left tmpStock
            // unbuilt, so no join is attempted.
            if (this.dtStock.Rows.Count > 0)
            {
                this.getStockTmp();
                this.displayHtml();
            }
        }
    }

    private void deleteOldUploadStockFile() 
    {
        DirectoryInfo dir = new DirectoryInfo(this.filePath);
        FileInfo[] fileInfos = dir.GetFiles("*.txt");
        foreach (FileInfo fileInfo in fileInfos)
        {
            try
            {
                fileInfo.Delete();
            }
            catch (Exception)
            {
                // Rethrown unchanged, so a failed delete ends the loop and propagates out of
                // Page_Unload.
                throw;
            }
        }
    }

    /// <summary>
    /// Renders one table row per joined row and decides whether Confirm may be pressed.
    /// </summary>
    private void displayHtml()
    {
        bool alert = false;
        int cntMatNotFound  = 0;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < this.dtStockTmp.Rows.Count; i++)
        {
            DataRow dr = this.dtStockTmp.Rows[i];

            string styleRedBg = "";
            string styleYellowBg = "";

            // Rows that exist only in the file have null stock columns, so the file's barcode and
            // name are shown; missing amounts on either side count as 0.
            object productBarCode = dr[COL_MAT_BAR_CODE] == DBNull.Value ? dr[COL_FILE_MAT_BAR_CODE] : dr[COL_MAT_BAR_CODE];
            object productName = dr[COL_MAT_NAME] == DBNull.Value ? dr[COL_FILE_MAT_NAME] : dr[COL_MAT_NAME];
            object productAmount = dr[COL_SUMM] == DBNull.Value ? 0 : dr[COL_SUMM];
            object fileAmount = dr[COL_FILE_AMOUNT] == DBNull.Value ? 0 : dr[COL_FILE_AMOUNT];
            // No material id means the row came from the file side with no stock count row to
            // match; it is marked red and blocks confirmation.
            if (dr[COL_MAT_ID] == DBNull.Value)
            {
                styleRedBg = "background:red !important; color:#F5F5F5;";
                alert = true;
                cntMatNotFound++;
            }

            // Yellow marks a counted amount below the expected one, e.g. file 3 against summary 5.
            if (Convert.ToDecimal(fileAmount) < Convert.ToDecimal(productAmount))
            {
                styleYellowBg = "background:#FFD129 !important;";
            }
            sb.Append("<tr>");
            // The row number cell carries the red style; i + 1 numbers rows from 1.
            sb.Append("<td style=\"width:5%;" + styleRedBg + "\" class=\"number\">" + (i + 1) + "</td>");
            sb.Append("<td style=\"width:30%;\">" + HttpUtility.HtmlEncode(productBarCode) + "</td>");
            sb.Append("<td style=\"width:45%;\">" + HttpUtility.HtmlEncode(productName) + "</td>");
            sb.Append("<td style=\"width:10%;\" class=\"number\">" + Convert.ToDecimal(productAmount).ToString(formatClass.MaterialQtyFormat, culture) + "</td>");
            sb.Append("<td style=\"width:10%;" + styleYellowBg + "\" class=\"number\">" + Convert.ToDecimal(fileAmount).ToString(formatClass.MaterialQtyFormat, culture) + "</td>");
            sb.Append("</tr>");
        }
        // Any unmatched row disables Confirm and shows how many rows were unmatched.
        if (alert)
        {
            this.ButtonConfirm.Enabled = false;
            this.LabelResult.Text = "พบสินค้าที่ไม่มีในระบบหรือไม่ได้ตั้งค่าการนับไว้ " + cntMatNotFound + " ตัว ";
        }
        else
        {
            this.ButtonConfirm.Enabled = true;
            this.LabelResult.Text ="";
        }

        this.Literal1.Text = sb.ToString();
        // The total counts matched and unmatched rows alike.
        this.LabelTotal.Text = "Total: " + this.dtStockTmp.Rows.Count;
    }

    private void readFile(string fileName)
    {
        using (System.IO.StreamReader sr = System.IO.File.OpenText(filePath + fileName))
        {
            StringBuilder insertFileTmp = new StringBuilder("insert into " + tmpFile);
            insertFileTmp.Append("(file_material_bar_code,file_amount) values ");
            List<MySqlParameter> fileParams = new List<MySqlParameter>();

            while (!sr.EndOfStream)
            {
                try
                {
                    // A line without a comma fails on index 1 and a non-numeric amount fails in
                    // decimal.Parse; either is caught below, the line is skipped and an alert is
                    // registered.
                    String txtLine = sr.ReadLine();
                    string[] barCodeAmount = txtLine.Split(',');
                    string barCode = barCodeAmount[0];
                    decimal amount = decimal.Parse(barCodeAmount[1]);
                    
                    // Lines with an empty barcode are skipped without an alert.
                    if (barCode != null && !barCode.Equals(""))
                    {
                        // Parameter names are numbered by the count of accepted lines, so they
                        // stay unique even when lines are skipped.
                        string barCodeParam = "@barCode" + fileParams.Count;
                        // The amount is written into the SQL text as the decimal's string form,
                        // not as a parameter.
                        insertFileTmp.Append("(" + barCodeParam + ", " + amount + ")");
                        fileParams.Add(new MySqlParameter(barCodeParam, barCode.Replace("'", "")));
                        // A comma follows when more input remains, a semicolon at the end of the
                        // stream; a comma left after a final skipped line is removed by TrimEnd
                        // below.
                        if (sr.Peek() > 0)
                        {
                            insertFileTmp.Append(",");
                        }
                        else
                        {
                            insertFileTmp.Append(";");
                        }
                    }
                }
                catch (Exception)
                {
                    // Every failing line registers the same key, so the alert is emitted once per
                    // response.
                    regisClientScript("fileFormatIncorrect", "alert('รูปแบบไม่ถูกต้อง กรุณาตรวจสอบไฟล์นับสต๊อก');");
                }
            }

            //-----------------  Create temporary table -----------------
            createFileTmp();
            if (fileParams.Count > 0)
            {
                // With a nonempty parameter list the insert has at least one value tuple; an empty
                // file leaves the table empty.
                MySqlCommand insertFileUpload = new MySqlCommand(insertFileTmp.ToString().TrimEnd(','), conn);
                insertFileUpload.Parameters.AddRange(fileParams.ToArray());
                insertFileUpload.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Prof: Insert stock data
    /// </summary>
    private void preparedStockData()
    {
        // Builds one multi-row insert whose value order follows the column order of
        // createStockTmp; getStock calls it only when dtStock has rows.
        StringBuilder insertStockTmp = new StringBuilder("insert into " + tmpStock + " values ");
        List<MySqlParameter> stockParams = new List<MySqlParameter>();

        for (int i = 0; i < this.dtStock.Rows.Count; i++)
        {
            DataRow dr = this.dtStock.Rows[i];

            insertStockTmp.Append("(");
            // Ids, unit ids, ratios and the beginning amount are appended as text; codes and names
            // go through parameters with single quotes removed.
            insertStockTmp.Append(dr["MaterialID"] + ",");
            insertStockTmp.Append("@materialCode" + i + ",");
            insertStockTmp.Append("@materialName" + i + ", ");
            insertStockTmp.Append("@unitName" + i + ", ");
            stockParams.Add(new MySqlParameter("@materialCode" + i, dr["MaterialCode"].ToString().Replace("'", "")));
            stockParams.Add(new MySqlParameter("@materialName" + i, dr["MaterialName"].ToString().Replace("'", "")));
            stockParams.Add(new MySqlParameter("@unitName" + i, dr["StockCountUnitName"].ToString().Replace("'", "")));
            insertStockTmp.Append(dr["UnitLargeID"] + ", ");
            insertStockTmp.Append(dr["UnitSmallID"] + ", ");
            insertStockTmp.Append(dr["UnitLargeRatio"] + ", ");
            insertStockTmp.Append(dr["UnitSmallRatio"] + ", ");
            insertStockTmp.Append(dr["Begining"] + ", ");
            // The summary column receives what this call returns for row i's Summary value, and
            // that stored value is the expected amount shown and saved later.
            insertStockTmp.Append(StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStock, i, "Summary"));
            insertStockTmp.Append(")");
            // Every tuple but the last is followed by a comma; the last ends the statement.
            if (i < this.dtStock.Rows.Count - 1)
            {
                insertStockTmp.Append(",");
            }
            else
            {
                insertStockTmp.Append(";");
            }
        }

        MySqlCommand insertStockCmd = new MySqlCommand(insertStockTmp.ToString(), conn);
        insertStockCmd.Parameters.AddRange(stockParams.ToArray());
        insertStockCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads the stock count view for the period and copies it into tmpStock.
    /// </summary>
    private void getStock()
    {
        this.dtColumn = StockCardModule.StockCountColumn(dbUtil, conn);

        // from and to default to the first and last day of the current month; operationDate comes
        // from the inventory module for this shop.
        DateTime from = this.getFromDate();
        DateTime to = this.getToDate();
        DateTime operationDate = this.getOperationDate();
        // Daily uses the operation date alone, weekly spans the first of the month to the
        // operation date, monthly spans a whole month.
        switch (this.stockType)
        {
            case DAILY_STOCK:
                this.dtStock = StockCardModule.DailyStockCountViewDetail(dbUtil, conn, dtColumn, this.shopId, operationDate, 1, 1, 1, 1, "1");
                break;
            case WEEKLY_STOCK:
                this.dtStock = StockCardModule.WeeklyStockCountViewDetail(dbUtil, conn, dtColumn, this.shopId, from, operationDate, 1, 1, 1, 1, "1");
                break;
            case MONTHLY_STOCK:
                if (this.month != 0)
                {
                    // With a requested month the range covers that month, e.g. month 2 of a leap
                    // year gives days 1 to 29.
                    from = new DateTime(this.year, this.month, 1);
                    to = new DateTime(this.year, this.month, DateTime.DaysInMonth(this.year, this.month));
                }
                this.dtStock = StockCardModule.MonthlyStockCountViewDetail(dbUtil, conn, dtColumn, this.shopId, from, to, 1, 1, 1, 1, "1");
                break;
        }

        // tmpStock is rebuilt only when the view returned rows; otherwise an alert is registered
        // and the table is left as before.
        if (this.dtStock.Rows.Count > 0)
        {
            createStockTmp();
            preparedStockData();
        }
        else
        {
            this.regisClientScript("alertNotFound", "alert('ไม่พบข้อมูล กรุณาตรวจสอบการตั้งค่านับสต๊อก');");
        }
    }

    /// <summary>
    /// Unions a left and a right join of tmpStock and tmpFile to get every row from both sides;
    /// UNION drops the duplicate rows that matched pairs produce in both halves.
    /// </summary>
    private void getStockTmp()
    {
        StringBuilder stokTmp = new StringBuilder();
        stokTmp.Append("select a.*, ");
        stokTmp.Append("b.file_material_bar_code,b.file_material_name,b.file_amount");
        stokTmp.Append(" from " + tmpStock + " a ");
        stokTmp.Append(" left join " + tmpFile + " b ");
        stokTmp.Append(" on a.material_id=b.file_material_id");
        stokTmp.Append(" union ");
        stokTmp.Append("select a.*, ");
        stokTmp.Append("b.file_material_bar_code,b.file_material_name,b.file_amount");
        stokTmp.Append(" from " + tmpStock + " a ");
        stokTmp.Append(" right join " + tmpFile + " b ");
        stokTmp.Append(" on a.material_id=b.file_material_id");
        this.dtStockTmp = dbUtil.List(stokTmp.ToString(), this.conn);
    }

    /// <summary>
    /// Groups file rows by barcode and sums their amounts, so two lines of 2 and 3 for one barcode
    /// give 5; MaterialID comes from barcodedetail through products and is null for an unknown
    /// barcode.
    /// </summary>
    private DataTable compareMaterial()
    {
        StringBuilder stMatCompared = new StringBuilder();
        stMatCompared.Append("select a.file_material_bar_code,sum(a.file_amount) AS file_amount,");
        stMatCompared.Append("c.MaterialID, b.ProductName ");
        stMatCompared.Append("from " + tmpFile + " a ");
        stMatCompared.Append("left join "+TB_PRODUCTS+" b ");
        stMatCompared.Append("on a.file_material_bar_code=b.ProductBarCode ");
        stMatCompared.Append("left join "+TB_BARCODE_DETAIL+" c ");
        stMatCompared.Append("on b.ProductID=c.ProductID ");
        stMatCompared.Append("group by a.file_material_bar_code");
        return dbUtil.List(stMatCompared.ToString(), conn);
    }

    /// <summary>
    /// Replaces tmpFile's rows with the grouped rows from compareMaterial; truncate and insert are
    /// sent as one command.
    /// </summary>
    private void preparedFileTmp()
    {
        DataTable dtMatCompared = this.compareMaterial();
        StringBuilder stUpdateTmpUpload = new StringBuilder();
        // When the grouping returns nothing, tmpFile is left as it was.
        if (dtMatCompared.Rows.Count > 0)
        {
            List<MySqlParameter> updateParams = new List<MySqlParameter>();
            stUpdateTmpUpload.Append("truncate table "+tmpFile+";");
            // Positional insert in createFileTmp's column order: id, barcode, name, amount.
            stUpdateTmpUpload.Append("insert into "+tmpFile+" values ");

            for (int i = 0; i < dtMatCompared.Rows.Count; i++)
            {
                DataRow dr = dtMatCompared.Rows[i];
                stUpdateTmpUpload.Append("(");
                // An unknown barcode is stored with material id 0.
                stUpdateTmpUpload.Append(dr["MaterialID"] == DBNull.Value ? "0," : dr["MaterialID"] + ", ");
                stUpdateTmpUpload.Append("@barCode" + i + ", ");
                stUpdateTmpUpload.Append("@productName" + i + ", ");
                updateParams.Add(new MySqlParameter("@barCode" + i, dr[COL_FILE_MAT_BAR_CODE].ToString().Replace("'", "")));
                updateParams.Add(new MySqlParameter("@productName" + i, dr["ProductName"].ToString().Replace("'", "")));
                // The summed amount is appended as text after the two parameters.
                stUpdateTmpUpload.Append(dr[COL_FILE_AMOUNT]);
                stUpdateTmpUpload.Append(")");
                if (i < dtMatCompared.Rows.Count - 1)
                {
                    stUpdateTmpUpload.Append(",");
                }
            }

            MySqlCommand cmd = new MySqlCommand(stUpdateTmpUpload.ToString(), conn);
            cmd.Parameters.AddRange(updateParams.ToArray());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Drops and recreates tmpStock; the column order here must match the value order in
    /// preparedStockData and the COL_ names read from the join.
    /// </summary>
    private void createStockTmp()
    {
        StringBuilder strDropTmpTable = new StringBuilder();
        strDropTmpTable.Append("drop table if exists " + tmpStock + ";");
        strDropTmpTable.Append("create table " + tmpStock + "(");
        strDropTmpTable.Append("material_id int(11) not null default 0, ");
        strDropTmpTable.Append("material_bar_code varchar(50), ");
        strDropTmpTable.Append("material_name varchar(255), ");
        strDropTmpTable.Append("stock_count_unit_name varchar(50), ");
        strDropTmpTable.Append("unit_large_id int(11) not null default 0, ");
        strDropTmpTable.Append("unit_small_id int(11) not null default 0, ");
        strDropTmpTable.Append("unit_large_ratio decimal(18,4), ");
        strDropTmpTable.Append("unit_small_ratio decimal(18,4), ");
        strDropTmpTable.Append("begining decimal(18,4), ");
        strDropTmpTable.Append("summary decimal(18,4));");

        MySqlCommand drpTMP = new MySqlCommand(strDropTmpTable.ToString(), conn);
        drpTMP.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops and recreates tmpFile; readFile inserts by column name, preparedFileTmp by position,
    /// so this order must match the latter.
    /// </summary>
    private void createFileTmp()
    {
        StringBuilder strDropTmpTable = new StringBuilder();
        strDropTmpTable.Append("drop table if exists " + tmpFile + ";");
        strDropTmpTable.Append("create table " + tmpFile + "(");
        strDropTmpTable.Append("file_material_id int(11),");
        strDropTmpTable.Append("file_material_bar_code varchar(50), ");
        strDropTmpTable.Append("file_material_name varchar(255), ");
        strDropTmpTable.Append("file_amount decimal(18,4));");

        MySqlCommand drpTMP = new MySqlCommand(strDropTmpTable.ToString(), conn);
        drpTMP.ExecuteNonQuery();
    }

    /// <summary>
    /// Prof: Get from date.
    /// </summary>
    private DateTime getFromDate()
    {
        // First day of the current month by the server clock.
        DateTime today = DateTime.Now;
        return new DateTime(today.Year, today.Month, 1);
    }

    /// <summary>
    /// Prof: Get end date.
    /// </summary>
    private DateTime getToDate()
    {
        // Last day of the current month; a 30-day month gives day 30.
        DateTime today = DateTime.Now;
        return new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
    }

    private DateTime getOperationDate()
    {
        // Daily and weekly ranges and the working documents in the save methods use this date, not
        // the server clock.
        return this.posInv.Inventory_GetCurrentOperationDate(this.dbUtil,this.conn, this.shopId);
    }

    /// <summary>
    /// Rebuilds dtStockTmp from the per-shop tables the earlier upload postback left in the
    /// database, then saves by stock type.
    /// </summary>
    protected void ButtonConfirm_Click(object sender, EventArgs e)
    {
        this.getStockTmp();

        switch (this.stockType)
        {
            case DAILY_STOCK:
                this.saveDailyStock();
                break;
            case WEEKLY_STOCK:
                this.saveWeeklyStock();
                break;
            case MONTHLY_STOCK:
                this.saveMonthlyStock();
                break;
        }
    }

    private void saveMonthlyStock()
    {
        // Uses Month and Year from the query; to is the last day of that month.
        DateTime to = new DateTime(this.year, this.month, DateTime.DaysInMonth(this.year, this.month));
        StockCountMonthly sc = new StockCountMonthly(this.shopId, to);
        bool isApproved = sc.CheckMonthlyDocIsApprove(this.dbUtil, this.conn);

        // Saving is allowed only on or after that last day; an earlier date only raises an alert.
        if (DateTime.Today >= to)
        {
            if (!isApproved)
            {
                int[] materialId, unitLargeId;
                decimal[] currAmount, stockAmount;
                List<Material> lstMaterial = this.preparedMaterialLst(out materialId, out unitLargeId, out currAmount, out stockAmount);
                // With no existing document the Material list goes to SaveCountData; otherwise the
                // parallel arrays are written as details of the existing document.
                if (sc.DocumentId == 0)
                {
                    bool c = sc.SaveCountData(this.dbUtil, this.conn, this.staffId, lstMaterial);
                    if (!c)
                        ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + sc.RefResultText + "');", true);
                    // closeWindow runs whether or not the save succeeded; any failure alert is
                    // registered on the same response.
                    closeWindow();
                }
                else
                {
                    this.reAddDocDetail(sc.DocumentId, materialId, currAmount, stockAmount, unitLargeId);
                    closeWindow();
                }
            }
            else
            {
                this.regisClientScript("alertTransferd", "alert('คุณได้ทำการอนุมัติการนับสต๊อกรายเดือนแล้ว คุณจะไม่สามารถแก้ไขข้อมูลได้');");
            }
        }
        else
        {
            this.regisClientScript("alertNotAllowCount", "alert('ยังไม่ถึงวันสิ้นเดือน ไม่อนุญาตให้บันทึกสต๊อก');");
        }
    }

    /// <summary>
    /// Saves a weekly count only when the transfer check passes and the check date falls in the
    /// working document's month and year.
    /// </summary>
    private void saveWeeklyStock()
    {
        StockCountWeekly c = new StockCountWeekly(this.conn, this.shopId);        
        DateTime currDate = DateTime.Now;
        DateTime operationDate = this.getOperationDate();
        // CheckTransferDocument may change currDate through ref; GetWorkingStockDocument must run
        // before DocumentDate and DocumentId are read.
        bool is_day_done = c.CheckTransferDocument(this.dbUtil, this.conn, this.shopId, ref currDate);
        c.GetWorkingStockDocument(this.dbUtil, this.conn, operationDate);
        if (is_day_done)
        {
            // A false check, a different month or a different year all end in the same alert,
            // under the same key.
            if (currDate.Month == c.DocumentDate.Month)
            {
                if (currDate.Year == c.DocumentDate.Year)
                {
                    int[] materialId, unitLargeId;
                    decimal[] currAmount, stockAmount;
                    List<Material> lstMaterial = this.preparedMaterialLst(out materialId, out unitLargeId, out currAmount, out stockAmount);
                    if (c.DocumentId == 0)
                    {
                        if (!c.SaveCountData(this.dbUtil,this.conn, this.staffId, lstMaterial))
                            ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + c.RefResultText + "');", true);
                        this.closeWindow();
                    }
                    else
                    {
                        this.reAddDocDetail(c.DocumentId, materialId, currAmount, stockAmount, unitLargeId);
                        this.closeWindow();
                    }
                }
                else
                    this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
            }
            else
                this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
        }
        else
            this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
    }

    /// <summary>
    /// Same checks and save paths as saveWeeklyStock, using the daily stock count class and a
    /// working document for the operation date.
    /// </summary>
    private void saveDailyStock()
    {
        StockCountDaily c = new StockCountDaily(this.conn, this.shopId);
        DateTime currDate = DateTime.Now;
        bool is_day_done = c.CheckTransferDocument(this.dbUtil, this.conn, this.shopId, ref currDate);
        c.GetWorkingStockDocument(this.dbUtil, this.conn, this.getOperationDate());
        if (is_day_done)
        {
            if (currDate.Month == c.DocumentDate.Month)
            {
                if (currDate.Year == c.DocumentDate.Year)
                {
                    int[] materialId, unitLargeId;
                    decimal[] currAmount, stockAmount;
                    List<Material> lstMaterial = this.preparedMaterialLst(out materialId,out unitLargeId,out currAmount,out stockAmount);
                    if (c.DocumentId == 0)
                    {
                        if (!c.SaveCountData(this.dbUtil,this.conn, this.staffId, lstMaterial))
                            ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + c.RefResultText + "');", true);
                        this.closeWindow();
                    }
                    else
                    {
                        this.reAddDocDetail(c.DocumentId, materialId, currAmount, stockAmount, unitLargeId);
                        this.closeWindow();
                    }
                }
                else
                    this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
            }
            else
                this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
        }
        else
            this.regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
    }

    /// <summary>
    /// Passes the parallel arrays for an existing document with the flag set to true; a false
    /// result shows the returned text as an alert.
    /// </summary>
    private void reAddDocDetail(int documentId, int[] materialId, decimal[] currAmount, decimal[] stockAmount, int[] unitLargeId)
    {
        String resultText = "";
        if (!POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, documentId, this.shopId, materialId, currAmount, stockAmount, unitLargeId, true, ref resultText))
            this.regisClientScript("alertSaveStock", "alert('" + resultText + "');");
    }

    /// <summary>
    /// Calls displayMaterial on the opener window before closing, so the page is expected to be
    /// opened by a window that defines that function.
    /// </summary>
    private void closeWindow()
    {
        this.regisClientScript("closeWindow", "window.opener.displayMaterial();window.close();");
    }

    /// <summary>
    /// ScriptManager emits a block once per type and key, so repeated registrations under one key
    /// produce one script.
    /// </summary>
    private void regisClientScript(string key, string script)
    {
        ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), key, script, true);
    }

    /// <summary>
    /// Builds the Material list and four arrays aligned by row index from dtStockTmp, mapping nulls
    /// to 0.
    /// </summary>
    private List<Material> preparedMaterialLst(out int[] materialId, out int[] unitLargeId, out decimal[] currAmount, out decimal[] stockAmount)
    {
        List<Material> lstMat = new List<Material>();
        materialId = new int[dtStockTmp.Rows.Count];
        currAmount = new decimal[dtStockTmp.Rows.Count];
        stockAmount = new decimal[dtStockTmp.Rows.Count];
        unitLargeId = new int[dtStockTmp.Rows.Count];
        for (int i = 0; i < dtStockTmp.Rows.Count; i++)
        {
            DataRow dr = dtStockTmp.Rows[i];
            // currAmount is the expected summary and stockAmount the counted file amount; a stock
            // row with summary 5 and file amount 3 gives 5 and 3.
            decimal currAmt = Convert.ToDecimal(dr[COL_SUMM] == DBNull.Value ? 0 : dr[COL_SUMM]);
            Material mat = new Material();
            // File-only rows get material id 0, and stock rows absent from the file get a counted
            // amount of 0.
            mat.MaterialId = Convert.ToInt32(dr[COL_MAT_ID] == DBNull.Value ? 0 : dr[COL_MAT_ID]);
            mat.MaterialAmount = Convert.ToDecimal(dr[COL_FILE_AMOUNT] == DBNull.Value ? 0 : dr[COL_FILE_AMOUNT]);
            mat.MaterialCurrAmount = currAmt;
            mat.MaterialUnitLargeId = Convert.ToInt32(dr[COL_UNIT_LARGE_ID] == DBNull.Value ? 0 : dr[COL_UNIT_LARGE_ID]);
            lstMat.Add(mat);
            materialId[i] = mat.MaterialId;
            currAmount[i] = currAmt;
            stockAmount[i] = mat.MaterialAmount;
            unitLargeId[i] = mat.MaterialUnitLargeId;
        }

        return lstMat;
    }
}

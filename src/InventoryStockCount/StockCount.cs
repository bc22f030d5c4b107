/*
 * Reads and writes a shop's stock count documents in the document table, one subclass per document
 * type (daily 5, weekly 6, monthly 7). A caller first fixes DocumentDate, through
 * GetWorkingStockDocument or the monthly constructor. findDocument then looks up that date's row
 * and records a working document's id in DocumentId. SaveCountData inserts a new working document
 * for the same date and passes the Material list, split into parallel arrays, to
 * StockCount_AddDocDetail. DocumentId and RefResultText are state shared across these calls:
 * SaveCountData overwrites DocumentId, and any MySQL error message ends up in RefResultText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    /// <summary>
    /// One counted material handed to SaveCountData; each field becomes a column of one docdetail
    /// row.
    /// </summary>
    public class Material
    {
        public int MaterialId;
        /// <summary>
        /// Written to docdetail.MaterialAmount.
        /// </summary>
        public decimal MaterialAmount;
        /// <summary>
        /// Written to docdetail.CurrentAmount.
        /// </summary>
        public decimal MaterialCurrAmount;
        public int MaterialUnitLargeId;
    }

    /// <summary>
    /// A shop's stock count document of one type.
    /// </summary>
    public abstract class StockCount
    {
        /// <summary>
        /// Type id of carry-forward documents, looked up by CheckTransferDocument regardless of
        /// this object's own type.
        /// </summary>
        public const int TRANSFER_DOCUMENT = 4;
        public const int STATUS_WORKING = 1;
        public const int STATUS_APPROVED = 2;

        /// <summary>
        /// Set by SaveCountData, and by findDocument only when the row it finds is working;
        /// otherwise it keeps its earlier value, 0 by default.
        /// </summary>
        public int DocumentId;
        public DateTime DocumentDate;
        /// <summary>
        /// Receives the MySQL error message when SaveCountData or the detail writer fails.
        /// </summary>
        public string RefResultText = "";

        protected int shopId;
        protected int documentTypeId;

        protected StockCount(int shopId, int documentTypeId)
        {
            this.shopId = shopId;
            this.documentTypeId = documentTypeId;
        }

        /// <summary>
        /// True when the shop has a carry-forward document; the latest one's date goes into date.
        /// </summary>
        public bool CheckTransferDocument(CDBUtil dbUtil, MySqlConnection conn, int shopId, ref DateTime date)
        {
            // max() over no matching rows still yields one row holding NULL, so Rows[0] exists and
            // the NULL check below covers the empty case.
            DataTable dt = dbUtil.List("select max(DocumentDate) AS DocumentDate from document where ShopID=@shopId and DocumentTypeID=@typeId", conn,
                new MySqlParameter("@shopId", shopId), new MySqlParameter("@typeId", TRANSFER_DOCUMENT));
            // date is left as passed in when false is returned.
            if (dt.Rows[0]["DocumentDate"] == DBNull.Value)
                return false;
            date = Convert.ToDateTime(dt.Rows[0]["DocumentDate"]);
            return true;
        }

        /// <summary>
        /// Sets DocumentDate; the working document of this type for that date goes into DocumentId.
        /// </summary>
        public void GetWorkingStockDocument(CDBUtil dbUtil, MySqlConnection conn, DateTime date)
        {
            // findDocument filters on DocumentDate, so it must be set before the lookup.
            this.DocumentDate = date;
            // The returned status is not used here; DocumentId changes only when the row found is
            // working.
            this.findDocument(dbUtil, conn, STATUS_WORKING);
        }

        /// <summary>
        /// The status of the document of this type for DocumentDate, the given status first, 0 when none;
        /// a working document's id goes into DocumentId.
        /// </summary>
        protected int findDocument(CDBUtil dbUtil, MySqlConnection conn, int firstStatus)
        {
            // DocumentStatus=@firstStatus is 1 for rows with that status, so sorting it descending
            // puts them first, then the newest id. With rows (10, status 2) and (12, status 1):
            // firstStatus 2 picks row 10, returns 2 and leaves DocumentId alone; firstStatus 1
            // picks row 12 and sets DocumentId to 12.
            DataTable dt = dbUtil.List("select DocumentID, DocumentStatus from document where ShopID=@shopId and DocumentTypeID=@typeId and DocumentDate=@date " +
                "order by DocumentStatus=@firstStatus desc, DocumentID desc limit 1", conn,
                new MySqlParameter("@shopId", this.shopId), new MySqlParameter("@typeId", this.documentTypeId),
                new MySqlParameter("@date", this.DocumentDate.Date), new MySqlParameter("@firstStatus", firstStatus));
            // No document of this type on that date: 0 is returned and DocumentId is untouched.
            if (dt.Rows.Count == 0)
                return 0;
            int status = Convert.ToInt32(dt.Rows[0]["DocumentStatus"]);
            // An approved row is reported only through the returned status.
            if (status == STATUS_WORKING)
                this.DocumentId = Convert.ToInt32(dt.Rows[0]["DocumentID"]);
            return status;
        }

        /// <summary>
        /// A new working document by the staff for DocumentDate, with a detail a material.
        /// </summary>
        public bool SaveCountData(CDBUtil dbUtil, MySqlConnection conn, int staffId, List<Material> materials)
        {
            // The material list is split into parallel arrays in the order StockCount_AddDocDetail
            // takes them, so index i refers to the same material in every array. An empty list
            // still creates the document, with no details.
            int[] materialId = new int[materials.Count], unitLargeId = new int[materials.Count];
            decimal[] currAmount = new decimal[materials.Count], stockAmount = new decimal[materials.Count];
            for (int i = 0; i < materials.Count; i++)
            {
                materialId[i] = materials[i].MaterialId;
                currAmount[i] = materials[i].MaterialCurrAmount;
                stockAmount[i] = materials[i].MaterialAmount;
                unitLargeId[i] = materials[i].MaterialUnitLargeId;
            }
            try
            {
                MySqlCommand cmd = new MySqlCommand("insert into document (ShopID, DocumentTypeID, DocumentDate, DocumentStatus, StaffID) " +
                    "values (@shopId, @typeId, @date, @status, @staffId)", conn);
                cmd.Parameters.AddWithValue("@shopId", this.shopId);
                cmd.Parameters.AddWithValue("@typeId", this.documentTypeId);
                // Only the date part is stored, matching findDocument's date comparison.
                cmd.Parameters.AddWithValue("@date", this.DocumentDate.Date);
                cmd.Parameters.AddWithValue("@status", STATUS_WORKING);
                cmd.Parameters.AddWithValue("@staffId", staffId);
                cmd.ExecuteNonQuery();
                // LastInsertedId is a long; it is narrowed to the int id that the detail rows use.
                this.DocumentId = (int)cmd.LastInsertedId;
            }
            catch (MySqlException ex)
            {
                // A failed header insert returns before any detail is written.
                this.RefResultText = ex.Message;
                return false;
            }
            // removeOld is false because the document was just created and has no details yet; the
            // writer's error text reaches RefResultText through the ref.
            return POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, this.DocumentId, this.shopId,
                materialId, currAmount, stockAmount, unitLargeId, false, ref this.RefResultText);
        }
    }

    public class StockCountDaily : StockCount
    {
        public const int DOCUMENT_TYPE = 5;

        public StockCountDaily(MySqlConnection conn, int shopId) : base(shopId, DOCUMENT_TYPE) { }
    }

    public class StockCountWeekly : StockCount
    {
        public const int DOCUMENT_TYPE = 6;

        public StockCountWeekly(MySqlConnection conn, int shopId) : base(shopId, DOCUMENT_TYPE) { }
    }

    public class StockCountMonthly : StockCount
    {
        public const int DOCUMENT_TYPE = 7;

        /// <summary>
        /// The monthly count receives its date here, so CheckMonthlyDocIsApprove can run without
        /// calling GetWorkingStockDocument first.
        /// </summary>
        public StockCountMonthly(int shopId, DateTime documentDate) : base(shopId, DOCUMENT_TYPE)
        {
            this.DocumentDate = documentDate;
        }

        /// <summary>
        /// True when the month's count document is approved; a working one's id goes into DocumentId.
        /// </summary>
        public bool CheckMonthlyDocIsApprove(CDBUtil dbUtil, MySqlConnection conn)
        {
            // Asking for approved first means an approved row for the date wins over a working
            // one. When only a working row exists, DocumentId is set and false is returned.
            return this.findDocument(dbUtil, conn, STATUS_APPROVED) == STATUS_APPROVED;
        }
    }
}

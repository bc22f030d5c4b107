/*
 * Database helpers for inventory documents: the shop's current business date taken from its
 * sessions, and the writer of stock count detail rows into docdetail. StockCount_AddDocDetail is
 * static and is called by StockCount.SaveCountData with parallel per-material arrays.
 */
using System;
using MySqlConnector;
using POSMySQL.POSControl;

namespace POSInventoryPOROModule
{
    public class POSInventoryPOROModule
    {
        private CDBUtil dbUtil;
        private MySqlConnection conn;
        private int staffId, shopId, langId;

        public POSInventoryPOROModule(CDBUtil dbUtil, MySqlConnection conn, int staffId, int shopId, int langId)
        {
            this.dbUtil = dbUtil;
            this.conn = conn;
            this.staffId = staffId;
            this.shopId = shopId;
            this.langId = langId;
        }

        /// <summary>
        /// The shop's current business date: its latest session's date, today when it has none.
        /// </summary>
        public DateTime Inventory_GetCurrentOperationDate(CDBUtil dbUtil, MySqlConnection conn, int shopId)
        {
            // max() over no sessions returns a single NULL, which ExecuteScalar hands back as
            // DBNull.Value.
            MySqlCommand cmd = new MySqlCommand("select max(SessionDate) from sessions where ShopID=@shopId", conn);
            cmd.Parameters.AddWithValue("@shopId", shopId);
            object date = cmd.ExecuteScalar();
            // With no session the fallback is today's date with no time part.
            return date == DBNull.Value ? DateTime.Today : Convert.ToDateTime(date);
        }

        /// <summary>
        /// Writes a stock count document's details, first removing its old ones when removeOld is true.
        /// </summary>
        public static bool StockCount_AddDocDetail(CDBUtil dbUtil, MySqlConnection conn, int documentId, int shopId, int[] materialId,
            decimal[] currAmount, decimal[] stockAmount, int[] unitLargeId, bool removeOld, ref string resultText)
        {
            try
            {
                // One command is reused, first for the delete and then for every insert, so
                // @documentId carries over to the insert text.
                MySqlCommand cmd = new MySqlCommand("delete from docdetail where DocumentID=@documentId", conn);
                cmd.Parameters.AddWithValue("@documentId", documentId);
                // With removeOld false the delete is skipped and existing details stay alongside
                // the new ones.
                if (removeOld)
                    cmd.ExecuteNonQuery();
                cmd.CommandText = "insert into docdetail (DocumentID, MaterialID, MaterialAmount, CurrentAmount, UnitLargeID) " +
                    "values (@documentId, @materialId, @stockAmount, @currAmount, @unitLargeId)";
                // The parameters are created once with placeholder values; the loop replaces only
                // their Value, so each ExecuteNonQuery inserts one row. stockAmount goes to
                // MaterialAmount and currAmount to CurrentAmount.
                MySqlParameter material = cmd.Parameters.AddWithValue("@materialId", 0);
                MySqlParameter stock = cmd.Parameters.AddWithValue("@stockAmount", 0m);
                MySqlParameter curr = cmd.Parameters.AddWithValue("@currAmount", 0m);
                MySqlParameter unit = cmd.Parameters.AddWithValue("@unitLargeId", 0);
                // The loop length comes from materialId, so the other arrays must be at least as
                // long; a shorter one throws IndexOutOfRangeException, which the MySqlException
                // handler does not catch.
                for (int i = 0; i < materialId.Length; i++)
                {
                    material.Value = materialId[i];
                    stock.Value = stockAmount[i];
                    curr.Value = currAmount[i];
                    unit.Value = unitLargeId[i];
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException ex)
            {
                // On a MySQL error the loop stops at that row and false is returned with the
                // message.
                resultText = ex.Message;
                return false;
            }
            return true;
        }
    }
}

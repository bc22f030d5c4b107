using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MySqlConnector;
using POSMySQL.POSControl;

namespace POSInventoryStockCardModule
{
    public static class StockCardModule
    {
        public const int DAILY_STOCK = 1;
        public const int WEEKLY_STOCK = 2;
        public const int MONTHLY_STOCK = 3;

        /// <summary>
        /// The columns of a stock count: the document types that move stock, with their sign.
        /// </summary>
        public static DataTable StockCountColumn(CDBUtil dbUtil, MySqlConnection conn)
        {
            return dbUtil.List("select DocumentTypeID, DocumentTypeName, MovementInStock from documenttype where MovementInStock <> 0 order by DocumentTypeID", conn);
        }

        // The trailing int and string arguments are passed by every caller and not used here.
        public static DataTable DailyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime date,
            int option1, int option2, int option3, int option4, string option5)
        {
            return StockCountViewDetail(dbUtil, conn, dtColumn, shopId, date, date, DAILY_STOCK);
        }

        public static DataTable WeeklyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime from, DateTime to,
            int option1, int option2, int option3, int option4, string option5)
        {
            return StockCountViewDetail(dbUtil, conn, dtColumn, shopId, from, to, WEEKLY_STOCK);
        }

        public static DataTable MonthlyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime from, DateTime to,
            int option1, int option2, int option3, int option4, string option5)
        {
            return StockCountViewDetail(dbUtil, conn, dtColumn, shopId, from, to, MONTHLY_STOCK);
        }

        /// <summary>
        /// A row a material that the shop counts with the stock type: its stock before the period (Begining)
        /// and at the period's end (Summary), in its small unit, from the shop's movements of the types in dtColumn.
        /// </summary>
        private static DataTable StockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime from, DateTime to, int stockType)
        {
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            parameters.Add(new MySqlParameter("@shopId", shopId));
            parameters.Add(new MySqlParameter("@stockType", stockType));
            parameters.Add(new MySqlParameter("@from", from.Date));
            parameters.Add(new MySqlParameter("@to", to.Date));

            StringBuilder movement = new StringBuilder("dd.MaterialAmount * case d.DocumentTypeID");
            for (int i = 0; i < dtColumn.Rows.Count; i++)
            {
                movement.Append(" when @type" + i + " then @sign" + i);
                parameters.Add(new MySqlParameter("@type" + i, dtColumn.Rows[i]["DocumentTypeID"]));
                parameters.Add(new MySqlParameter("@sign" + i, dtColumn.Rows[i]["MovementInStock"]));
            }
            movement.Append(" else 0 end");

            StringBuilder sql = new StringBuilder();
            sql.Append("select m.MaterialID, m.MaterialCode, m.MaterialName, u.UnitLargeName AS StockCountUnitName, ");
            sql.Append("u.UnitLargeID, m.UnitSmallID, u.UnitLargeRatio, u.UnitSmallRatio, ");
            sql.Append("coalesce(sum(case when d.DocumentDate < @from then " + movement + " end), 0) AS Begining, ");
            sql.Append("coalesce(sum(case when d.DocumentDate <= @to then " + movement + " end), 0) AS Summary ");
            sql.Append("from stockcountsetting s ");
            sql.Append("join materials m on m.MaterialID=s.MaterialID ");
            sql.Append("join unitlarge u on u.UnitLargeID=s.UnitLargeID ");
            sql.Append("left join (docdetail dd join document d on d.DocumentID=dd.DocumentID and d.ShopID=@shopId) ");
            sql.Append("on dd.MaterialID=m.MaterialID ");
            sql.Append("where s.ShopID=@shopId and s.StockType=@stockType ");
            sql.Append("group by m.MaterialID, m.MaterialCode, m.MaterialName, u.UnitLargeName, u.UnitLargeID, m.UnitSmallID, u.UnitLargeRatio, u.UnitSmallRatio ");
            sql.Append("order by m.MaterialCode");
            return dbUtil.List(sql.ToString(), conn, parameters.ToArray());
        }

        /// <summary>
        /// A row's amount in a column, from the material's small unit into its stock count unit.
        /// </summary>
        public static decimal ConvertMaterialAmountInStockCountToStockCountUnit(DataTable dt, int row, string column)
        {
            DataRow dr = dt.Rows[row];
            return Convert.ToDecimal(dr[column]) * Convert.ToDecimal(dr["UnitLargeRatio"]) / Convert.ToDecimal(dr["UnitSmallRatio"]);
        }
    }
}

/*
 * Database plumbing. CDBUtil opens connections from the configured POSConnection string and runs
 * parameterised queries into DataTables. UtilityFunction loads a language's culture and quantity
 * format through a new CDBUtil on the caller's connection. Connections from EstablishConnection
 * are returned already open, and closing them is left to the caller.
 */
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace POSMySQL.POSControl
{
    public class CDBUtil
    {
        /// <summary>
        /// Key looked up in ConfigurationManager.ConnectionStrings; if no entry has this name, the
        /// indexer returns null and EstablishConnection throws.
        /// </summary>
        public const string CONNECTION_NAME = "POSConnection";

        /// <summary>
        /// Open a connection to the database named by Web.config's connection string.
        /// </summary>
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(ConfigurationManager.ConnectionStrings[CONNECTION_NAME].ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// The rows of a query.
        /// </summary>
        public DataTable List(string sql, MySqlConnection conn, params MySqlParameter[] parameters)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            // Each parameter is bound by name to the placeholders in sql.
            cmd.Parameters.AddRange(parameters);
            DataTable dt = new DataTable();
            // Fill builds the columns from the result schema; a query with no rows gives an empty
            // table that still has those columns.
            new MySqlDataAdapter(cmd).Fill(dt);
            return dt;
        }
    }

    /// <summary>
    /// Culture name and material quantity format string read from the languages table.
    /// </summary>
    public class FormatClass
    {
        public string CultureString;
        public string MaterialQtyFormat;
    }

    public class UtilityFunction
    {
        /// <summary>
        /// Fill the culture and number formats of a language.
        /// </summary>
        public void FormatParam(ref FormatClass formatClass, int langId, MySqlConnection conn)
        {
            DataTable dt = new CDBUtil().List("select CultureString, MaterialQtyFormat from languages where LangID=@langId", conn,
                new MySqlParameter("@langId", langId));
            // An unknown langId returns no rows, and Rows[0] then throws.
            formatClass.CultureString = dt.Rows[0]["CultureString"].ToString();
            formatClass.MaterialQtyFormat = dt.Rows[0]["MaterialQtyFormat"].ToString();
        }
    }
}

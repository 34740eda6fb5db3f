/*
 * Wraps the program's database access: it builds a MySQL connection string, calls two insert
 * procedures and reads tc_transaction rows in batches. The insert wrappers log any exception and
 * return false, so callers see a failure the same way as a call that changed no rows.
 * GetVehicleList returns the rows it read before any error, which may be none, and it never
 * returns null.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace SyncDataloggerTime
{
    public class GetQuery
    {
        private static Logger logger = LogManager.GetLogger(typeof(GetQuery));
        public static string GetConnectString(string server, string database, string user, string password, int port)
        {
            // Note the order: database comes before user in the parameters but after it in the
            // resulting string.
            return string.Format("server = {0}; user = {1}; database = {2}; port = {3}; password = {4};",
               server, user, database, port, password);
        }
        public static bool InsertInfoEx(string connectString, params object[] paras)
        {
            bool flag = false;
            try
            {
                flag = DbEngine.ExecuteNonQuery(connectString, "proc_add_detect_info", paras);
            }
            catch (Exception ex)
            {
                // Both insert wrappers log with the same InsertInfo prefix, so the log line alone
                // does not tell which procedure failed.
                logger.Error("InsertInfo" + ex.Message);
            }
            return flag;
        }

        public static bool InsertInfo(string connectString, params object[] paras)
        {
            bool flag = false;
            try
            {
                flag = DbEngine.ExecuteNonQuery(connectString, "proc_add_ptpg_transaction", paras);
            }
            catch (Exception ex)
            {
                logger.Error("InsertInfo" + ex.Message);
            }
            return flag;
        }

        /// <summary>
        /// Reads at most 20 rows with AUTO_ID at or above index, lowest AUTO_ID first.
        /// </summary>
        public static List<VehicleInfo> GetVehicleList(string connectString, string barcodeFilter, int index)
        {
            List<VehicleInfo> lstVehicleInfo = new List<VehicleInfo>();

            MySqlDataReader rdr = null;
            MySqlConnection conn = null;

            try
            {
                using (conn = new MySqlConnection(connectString))
                {
                    conn.Open();
                    // barcodeFilter is spliced into the WHERE clause as SQL text, so it must be a
                    // complete boolean condition; a malformed one makes the query throw, which is
                    // logged, and an empty list is returned.
                    string SQL = string.Format(@"SELECT AUTO_ID, TRANS_VEH_NUMBER,TRANS_MIX_IMG_LINK from tc_transaction WHERE AUTO_ID >= {0} and {1} ORDER BY AUTO_ID ASC LIMIT 20", index, barcodeFilter);
                    MySqlCommand command = new MySqlCommand(SQL, conn);

                    rdr = command.ExecuteReader();

                    while (rdr.Read())
                    {
                        VehicleInfo info = new VehicleInfo();
                        // Columns are read by position to match the SELECT list, so AUTO_ID must
                        // be non-null and fit in an int.
                        info.AUTO_ID = rdr.GetInt32(0);
                        // A NULL column is read as null.
                        info.TRANS_VEH_NUMBER = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                        info.TRANS_MIX_IMG_LINK = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                        lstVehicleInfo.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetVehicleList" + ex.Message);
            }
            finally
            {
                // The using block disposes conn already; this finally also closes the reader,
                // which the using does not cover.
                if (rdr != null) rdr.Close();
                if (conn != null) conn.Close();
            }
            return lstVehicleInfo;
        }
    }
}

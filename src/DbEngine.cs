/*
 * Runs MySQL stored procedures by name, opening a new connection for each call. There are three
 * forms: one fills a DataTable, one reports whether rows were affected, and one returns the first
 * cell. Each method asks the server for the procedure's parameter list and then binds the caller's
 * values to it by position, so callers pass plain values in declaration order rather than named
 * parameters. Driver exceptions are not caught here and reach the caller.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyncDataloggerTime
{
    public class DbEngine
    {
        public static int ExecuteReader(string connectString, string StoreName, DataTable dtTable, params object[] paras)
        {
            int result = 0;
            using (var conn = new MySqlConnection(connectString))
            {
                conn.Open();
                var cmd = new MySqlCommand(StoreName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // Only this method raises the command timeout, to 120 seconds; the other two keep
                // the driver default.
                cmd.CommandTimeout = 120;
                // DeriveParameters asks the open connection for the procedure's parameter list,
                // which the loop below fills in order.
                MySqlCommandBuilder.DeriveParameters(cmd);

                int i = 0;
                foreach (MySqlParameter para in cmd.Parameters)
                {
                    // paras maps to the non-return parameters in order, so it must hold at least
                    // that many entries or indexing throws. A null entry becomes DBNull.Value, and
                    // that is written back into the caller's array.
                    if (para.Direction != ParameterDirection.ReturnValue)
                    {
                        if (paras[i] == null) paras[i] = DBNull.Value;
                        para.Value = paras[i];
                        i++;
                    }
                }
                var da = new MySqlDataAdapter(cmd);
                da.Fill(dtTable);
                // This line runs only after Fill succeeds, and any failure throws before it, so
                // the method returns 1 or throws and never returns 0.
                result = 1;
            }
            return result;
        }


        public static bool ExecuteNonQuery(string connectString, string StoreName, params object[] paras)
        {
            using (var conn = new MySqlConnection(connectString))
            {
                conn.Open();
                var cmd = new MySqlCommand(StoreName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                MySqlCommandBuilder.DeriveParameters(cmd);
                int i = 0;
                foreach (MySqlParameter para in cmd.Parameters)
                {
                    if (para.Direction != ParameterDirection.ReturnValue)
                    {
                        if (paras[i] == null) paras[i] = DBNull.Value;
                        para.Value = paras[i];
                        i++;
                    }
                }

                // ExecuteNonQuery returns the affected row count, so a procedure that runs cleanly
                // but changes no rows gives false.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        public static object ExecuteScalar(string connectString, string StoreName, params object[] paras)
        {
            using (var conn = new MySqlConnection(connectString))
            {
                conn.Open();
                var cmd = new MySqlCommand(StoreName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                MySqlCommandBuilder.DeriveParameters(cmd);
                int i = 0;
                foreach (MySqlParameter para in cmd.Parameters)
                {
                    if (para.Direction != ParameterDirection.ReturnValue)
                    {
                        if (paras[i] == null) paras[i] = DBNull.Value;
                        para.Value = paras[i];
                        i++;
                    }
                }
                return cmd.ExecuteScalar();
            }
        }
    }
}

/*
 * Checks the database helpers against a live MySQL schema reached through Lane.ConnectString. It
 * covers DbEngine's stored-procedure calls, GetQuery's inserts and the false result they give on a
 * bad login, and the lane clients that ServerManager.InitManager builds. Each test makes its ids
 * from a new GUID, so rows left by earlier runs never clash and a count of one means this run's
 * insert alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using MySql.Data.MySqlClient;
using SyncDataloggerTime;
using Xunit;

namespace SyncDataloggerTime.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Counts the rows where column equals value. Only the value is bound as a parameter, so
        /// table and column must be literal identifiers written in the test code.
        /// </summary>
        static int Count(string table, string column, string value)
        {
            using (var conn = new MySqlConnection(Lane.ConnectString))
            {
                conn.Open();
                var cmd = new MySqlCommand("SELECT COUNT(*) FROM " + table + " WHERE " + column + " = @value", conn);
                cmd.Parameters.AddWithValue("@value", value);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void DbEngineCallsProceduresWithPositionalArgumentsAndNullAsNull()
        {
            using (var conn = new MySqlConnection(Lane.ConnectString))
            {
                conn.Open();
                // Defines a helper procedure that selects one transaction by id, so a row written
                // through DbEngine can be read back through the same engine. CREATE OR REPLACE
                // lets every run redefine it.
                new MySqlCommand("CREATE OR REPLACE PROCEDURE test_find_ptpg(IN p_id VARCHAR(50)) " +
                    "SELECT id, plate, recPlate, laneid FROM ptpg_transaction WHERE id = p_id", conn).ExecuteNonQuery();
            }
            string id = Guid.NewGuid().ToString("N");
            // Arguments are positional, in the order of the procedure's parameters. The null in
            // third place checks how DbEngine handles a missing value.
            var args = new object[] { id, "51A123", null, "2026-12-13 08:00:00", -3, 2 };

            Assert.True(DbEngine.ExecuteNonQuery(Lane.ConnectString, "proc_add_ptpg_transaction", args));
            // DbEngine writes DBNull.Value back into the caller's own array in place of the null.
            Assert.Equal(DBNull.Value, args[2]);

            var table = new DataTable();
            // ExecuteReader fills the table and returns the number of rows, here one.
            Assert.Equal(1, DbEngine.ExecuteReader(Lane.ConnectString, "test_find_ptpg", table, id));
            Assert.Single(table.Rows);
            Assert.Equal("51A123", table.Rows[0]["plate"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["recPlate"]);
            Assert.Equal(-3, table.Rows[0]["laneid"]);

            // ExecuteScalar gives the first column of the first row, which is the id, and null
            // when the procedure selects no row.
            Assert.Equal(id, DbEngine.ExecuteScalar(Lane.ConnectString, "test_find_ptpg", id));
            Assert.Null(DbEngine.ExecuteScalar(Lane.ConnectString, "test_find_ptpg", "no such id"));
        }

        [Fact]
        public void InsertInfoAddsARowAndGivesFalseOnABadConnection()
        {
            string id = Guid.NewGuid().ToString("N");
            Assert.True(GetQuery.InsertInfo(Lane.ConnectString, id, "51A123", "51A128", "2026-12-13 08:00:00", 1, 2));
            Assert.Equal(1, Count("ptpg_transaction", "id", id));

            // The first 20 characters of the GUID serve as a plate unique to this run.
            string plate = id.Substring(0, 20);
            Assert.True(GetQuery.InsertInfoEx(Lane.ConnectString, plate, "http://img", "http://plate", 0.9, 1.0, 2.0, 3.0, 4.0, 15));
            Assert.Equal(1, Count("detect_info", "Plate", plate));

            // Same server and database but a wrong password, so opening the connection fails.
            string bad = GetQuery.GetConnectString("127.0.0.1", "ETC_MTC_LANE", "lane", "wrong password", 3306);
            Assert.False(GetQuery.InsertInfo(bad, id, "51A123", "51A128", "2026-12-13 08:00:00", 1, 2));
            Assert.False(GetQuery.InsertInfoEx(bad, plate, "http://img", "http://plate", 0.9, 1.0, 2.0, 3.0, 4.0, 15));
            // The failed insert left the earlier row alone, and GetQuery's error was written to
            // the log file under the test output folder.
            Assert.Equal(1, Count("ptpg_transaction", "id", id));
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "SyncDataloggerTime.log"));
            Assert.Contains("ERROR SyncDataloggerTime.GetQuery - InsertInfo", log);
        }

        [Fact]
        public void InitManagerGivesFourLaneClientsWithOneStartTime()
        {
            // Every client gets the same start time and a distinct connect string to ETC_MTC_LANE,
            // four clients in all.
            List<MsqClient> clients = ServerManager.InitManager("2026-12-13 08:00:00");
            Assert.Equal(4, clients.Count);
            Assert.All(clients, c => Assert.Equal("2026-12-13 08:00:00", c.StartTime));
            Assert.All(clients, c => Assert.Contains("database = ETC_MTC_LANE;", c.ConnectStr));
            Assert.Equal(4, new HashSet<string>(clients.ConvertAll(c => c.ConnectStr)).Count);
        }
    }
}

/*
 * Runs the built program as a child process against the shared MySQL schema and loopback HTTP
 * servers, then checks what it leaves behind. That means images in the store folder named by
 * station, row id and plate, lines on its standard output, and the log file. Start writes the
 * config the program reads beside its assembly. RunUntil then polls a condition and kills the
 * process in every case, so each run ends before the next step begins. Tests empty tc_transaction
 * before and after, so ids and files from other runs don't mix in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using SyncDataloggerTime;
using Xunit;

namespace SyncDataloggerTime.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the built program from a working folder that holds log4net.config, with a
        /// SyncDataloggerTime.dll.config written beside the program.
        /// </summary>
        static Process Start(string workFolder, string storeFolder, StringBuilder output, int dbPort = 3306)
        {
            // The program is the assembly that holds GetQuery, run through dotnet. Its .config
            // file sits beside it and is rewritten on every start with this run's store folder and
            // database port.
            string program = typeof(GetQuery).Assembly.Location;
            // StationName ST1 becomes the prefix of each file name. The filter admits rows whose
            // plate is null or begins with T1-, so a row plated OTHER is never saved.
            File.WriteAllText(program + ".config", string.Format(@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<configuration><appSettings>
  <add key=""DbHost"" value=""127.0.0.1"" /><add key=""DbName"" value=""ETC_MTC_LANE"" />
  <add key=""DbUser"" value=""lane"" /><add key=""DbPassword"" value=""lane"" /><add key=""DbPort"" value=""{1}"" />
  <add key=""BarcodeFilter"" value=""(TRANS_VEH_NUMBER IS NULL OR TRANS_VEH_NUMBER LIKE 'T1-%')"" /><add key=""StoreFolder"" value=""{0}"" />
  <add key=""DelayTime"" value=""100"" /><add key=""StationName"" value=""ST1"" />
</appSettings></configuration>", storeFolder, dbPort));
            // The program starts in workFolder, so that folder needs its own copy of
            // log4net.config.
            File.Copy("log4net.config", Path.Combine(workFolder, "log4net.config"), true);
            var info = new ProcessStartInfo("dotnet", "\"" + program + "\"")
            {
                WorkingDirectory = workFolder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            var process = Process.Start(info);
            // Output lines arrive on another thread, so appends lock the builder. The tests take
            // the same lock when they read it while the program runs.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Runs the program until done() holds, and stops it. Fails when 30 s pass first.
        /// </summary>
        static void RunUntil(string workFolder, string storeFolder, StringBuilder output, Func<bool> done, int dbPort = 3306)
        {
            var process = Start(workFolder, storeFolder, output, dbPort);
            try
            {
                // WaitFor polls for up to 30 s. The finally kills the program even when the assert
                // fails, so no process outlives the test.
                Assert.True(Lane.WaitFor(done));
            }
            finally { process.Kill(); process.WaitForExit(); }
        }

        static int AddRow(string plate, string link, string begin)
        {
            using (var conn = new MySqlConnection(Lane.ConnectString))
            {
                conn.Open();
                // Inserts one pending row and returns its auto-increment id, which the program
                // puts into the saved file's name.
                var cmd = new MySqlCommand("INSERT INTO tc_transaction (TRANS_VEH_NUMBER, TRANS_MIX_IMG_LINK, TRANS_BEGIN) " +
                    "VALUES (@plate, @link, @begin); SELECT LAST_INSERT_ID();", conn);
                // A null plate is stored as SQL NULL, which the filter admits.
                cmd.Parameters.AddWithValue("@plate", (object)plate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@link", link);
                cmd.Parameters.AddWithValue("@begin", begin);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        static void ClearRows()
        {
            using (var conn = new MySqlConnection(Lane.ConnectString))
            {
                conn.Open();
                new MySqlCommand("DELETE FROM tc_transaction", conn).ExecuteNonQuery();
            }
        }

        static bool Holds(string file, byte[] bytes)
        {
            // Compares the bytes through their base64 strings, which is a byte-for-byte equality.
            // An IOException while the file is in use counts as not done yet.
            try { return File.Exists(file) && Convert.ToBase64String(File.ReadAllBytes(file)) == Convert.ToBase64String(bytes); }
            catch (IOException) { return false; }
        }

        [Fact]
        public void SavesEachRowsImageAndResumesFromTheNewestFile()
        {
            string work = Directory.CreateTempSubdirectory().FullName;
            string store = Directory.CreateDirectory(Path.Combine(work, "images")).FullName;
            ClearRows();
            string root;
            using (var server = Lane.Serve(request => Encoding.ASCII.GetBytes("image of " + request.Url.AbsolutePath), out root))
            {
                // All three rows exist before the program starts. The OTHER row fails the filter,
                // so exactly two files appear.
                int first = AddRow("T1-A", root + "a.jpg", "2026-12-01 10:00:00");
                int second = AddRow("T1-B", root + "b.jpg", "2026-12-01 10:00:01");
                AddRow("OTHER", root + "c.jpg", "2026-12-01 10:00:02");
                // The expected name joins station, row id and plate with underscores; for id 5
                // this gives ST1_5_T1-A.jpg.
                string firstFile = Path.Combine(store, "ST1_" + first + "_T1-A.jpg");
                string secondFile = Path.Combine(store, "ST1_" + second + "_T1-B.jpg");

                RunUntil(work, store, new StringBuilder(), () => Holds(firstFile, Encoding.ASCII.GetBytes("image of /a.jpg"))
                    && Holds(secondFile, Encoding.ASCII.GetBytes("image of /b.jpg")));
                Assert.Equal(2, Directory.GetFiles(store).Length);

                // The restart reads from the newest file's id, so the first row is not fetched again.
                File.Delete(firstFile);
                int third = AddRow("T1-C", root + "c.jpg", "2026-12-01 10:00:03");
                var output = new StringBuilder();
                RunUntil(work, store, output, () => Holds(Path.Combine(store, "ST1_" + third + "_T1-C.jpg"), Encoding.ASCII.GetBytes("image of /c.jpg")));
                // The second run logs the id it starts from, which is the second row's id. It then
                // read only later rows, so the deleted first file is not written again.
                lock (output) Assert.Contains("Get data start index : " + second + " ", output.ToString());
                Assert.False(File.Exists(firstFile));
            }
            ClearRows();
        }

        [Fact]
        public void SavesEveryRowInIdOrderLogsAFailedDownloadAndUsesTheConfiguredPort()
        {
            string work = Directory.CreateTempSubdirectory().FullName;
            string store = Directory.CreateDirectory(Path.Combine(work, "images")).FullName;
            ClearRows();
            string root;
            using (var server = Lane.Serve(request => Encoding.ASCII.GetBytes("image"), out root))
            {
                // The first row begins last, and 22 rows are pending: more than one read of 20.
                var files = new List<string>();
                // This row has the latest begin time but the lowest id. The null-plate row gets an
                // empty plate part, giving ST1_<id>_.jpg.
                files.Add("ST1_" + AddRow("T1-L", root + "l.jpg", "2026-12-02 10:00:00") + "_T1-L.jpg");
                files.Add("ST1_" + AddRow(null, root + "n.jpg", "2026-12-01 09:00:00") + "_.jpg");
                // Nothing listens on HTTP port 1, so this download fails. The program logs the
                // error, and the rows after it are still saved.
                AddRow("T1-F", "http://127.0.0.1:1/f.jpg", "2026-12-01 09:00:01");
                // Nineteen more rows bring the count to 22 pending, 21 of them expected as files.
                for (int i = 0; i < 19; i++)
                    files.Add("ST1_" + AddRow("T1-E", root + "e.jpg", "2026-12-01 10:00:" + i.ToString("00")) + "_T1-E.jpg");

                var output = new StringBuilder();
                RunUntil(work, store, output, () => files.TrueForAll(f => Holds(Path.Combine(store, f), Encoding.ASCII.GetBytes("image"))));
                lock (output) Assert.Contains("ERROR SyncDataloggerTime.Program - Load image gave error", output.ToString());

                // No server listens on port 1, so no row is read.
                string late = Path.Combine(store, "ST1_" + AddRow("T1-P", root + "p.jpg", "2026-12-01 11:00:00") + "_T1-P.jpg");
                output = new StringBuilder();
                // Database port 1 makes GetVehicleList fail. The run stops once that error
                // appears, and the late row's file must not exist.
                RunUntil(work, store, output, () => { lock (output) return output.ToString().Contains("ERROR SyncDataloggerTime.GetQuery - GetVehicleList"); }, 1);
                Assert.False(File.Exists(late));
            }
            ClearRows();
        }

        [Fact]
        public void MissingStoreFolderLogsAndEnds()
        {
            string work = Directory.CreateTempSubdirectory().FullName;
            var output = new StringBuilder();
            // The store folder doesn't exist, so the program should log and exit on its own within
            // 30 s.
            var process = Start(work, Path.Combine(work, "missing"), output);
            Assert.True(process.WaitForExit(30000));
            // WaitForExit without a timeout also waits for the redirected output events to finish,
            // so the builder is complete before it is read.
            process.WaitForExit();
            Assert.Contains("Cannot find folder for stored images", output.ToString());
        }

        [Fact]
        public void LoggerWritesEveryLevelToTheConfiguredLog()
        {
            // Logs one line at each level with a fresh mark, then finds each line in the log file
            // with its level padded to five characters.
            Logger logger = LogManager.GetLogger("LoggerTest");
            string mark = Guid.NewGuid().ToString("N");
            logger.Info("info " + mark);
            logger.Debug("debug " + mark);
            logger.Warn("warn " + mark);
            logger.Error("error " + mark);
            logger.Fatal("fatal " + mark);
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "SyncDataloggerTime.log"));
            foreach (string level in new[] { "INFO  LoggerTest - info ", "DEBUG LoggerTest - debug ", "WARN  LoggerTest - warn ", "ERROR LoggerTest - error ", "FATAL LoggerTest - fatal " })
                Assert.Contains(level + mark, log);
        }
    }
}

/*
 * Runs a polling loop that downloads the vehicle images listed in tc_transaction into a local
 * folder. Main reads the database and timing settings from App.config and then blocks on
 * GetImages. GetImages resumes from the AUTO_ID in the newest .jpg file's name and fetches rows at
 * or above it in batches. It downloads each image link to a file named from the station, AUTO_ID
 * and plate, and moves the index forward after each saved file. It then sleeps and repeats without
 * end.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Net;
using System.Configuration;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace SyncDataloggerTime
{
    class Program
    {
        private static Logger logger = LogManager.GetLogger(typeof(Program));

        private static string DbHost = string.Empty;
        private static string DbName = string.Empty;
        private static string DbUser = string.Empty;
        private static string DbPassword = string.Empty;
        private static int DbPort = 0;
        private static string BarcodeFilter = string.Empty;
        private static string StoreFolder = string.Empty;
        private static int DelayTime = 100;
        private static string connectstring = string.Empty;
        private static string StationName = string.Empty;

        static void Main(string[] args)
        {
            //load config from App.config
            DbHost = ConfigurationManager.AppSettings["DbHost"];
            DbName = ConfigurationManager.AppSettings["DbName"];
            DbUser = ConfigurationManager.AppSettings["DbUser"];
            DbPassword = ConfigurationManager.AppSettings["DbPassword"];
            // int.Parse throws if DbPort or DelayTime is missing or not a number, which ends the
            // program before any work is done.
            DbPort = int.Parse(ConfigurationManager.AppSettings["DbPort"]);
            BarcodeFilter = ConfigurationManager.AppSettings["BarcodeFilter"];
            StoreFolder = ConfigurationManager.AppSettings["StoreFolder"];
            DelayTime = int.Parse(ConfigurationManager.AppSettings["DelayTime"]);
            // DelayTime is the pause in milliseconds between batches, since it feeds Thread.Sleep;
            // values below 10, including 0 or negatives, are raised to 10.
            if (DelayTime < 10) DelayTime = 10;
            StationName = ConfigurationManager.AppSettings["StationName"];
            connectstring = GetQuery.GetConnectString(DbHost, DbName, DbUser, DbPassword, DbPort);

            logger.Info("Initilize config sucess  !!!! ");

            // Wait keeps Main from returning; GetImages only ends when the folder is missing or an
            // exception escapes before its loop.
            Task.Run(async () => { await GetImages(); }).Wait();
        }

        private static async Task GetImages()
        {
            logger.Info("Start Sender program!!!");

            // A missing folder ends GetImages at once, and with it the program, since Main waits
            // on it.
            if(!Directory.Exists(StoreFolder))
            {
                logger.Info("Cannot find folder for stored images");
                return;
            }

            int index = GetIndex(StoreFolder);

            while (true)
            {
                try
                {
                    List<VehicleInfo> infos = GetQuery.GetVehicleList(connectstring, BarcodeFilter, index);
                    logger.Info(string.Format("Get data start index : {0} -Length : {1}", index, infos.Count));

                    foreach (VehicleInfo info in infos)
                    {
                        try
                        {
                            // Example: station ST1, AUTO_ID 1205 and plate 51A12345 give
                            // ST1_1205_51A12345.jpg. GetIndex later reads 1205 back from the
                            // second underscore-separated field, so StationName must not contain
                            // an underscore. A null plate gives ST1_1205_.jpg.
                            string fileName = string.Format("{0}_{1}_{2}.jpg", StationName,
                                info.AUTO_ID, info.TRANS_VEH_NUMBER);
                            fileName = Path.Combine(StoreFolder, fileName);
                            using (var client = new WebClient())
                            {
                                // A failed download throws here and is logged below.
                                await client.DownloadFileTaskAsync(new Uri(info.TRANS_MIX_IMG_LINK), fileName);
                            }
                            // index advances once the file is written. The next query still
                            // returns this row again because of ">=".
                            index = info.AUTO_ID;
                        }
                        catch (Exception ex)
                        {
                            // Later items in the same batch still move index past a failed one, so
                            // that image is fetched again only when it is the last in its batch.
                            logger.Error("Load image gave error: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Load image gave error: " + ex.Message);
                }
                // The pause follows every batch, including an empty one, so an idle table is
                // polled once every DelayTime milliseconds.
                Thread.Sleep(DelayTime);
            }
        }

        static private int GetIndex(string directory)
        {
            // The newest file by write time decides where to resume, not the file with the largest
            // AUTO_ID.
            string fileLast = GetLastFileInDirectory(directory, "*.jpg");
            if (string.IsNullOrEmpty(fileLast)) return 0;

            string[] fields = fileLast.Split('_');
            if (fields.Length < 2) return 0;

            int result = 0;
            // If the second field is not a number, TryParse leaves result at 0 and the scan
            // restarts from the lowest AUTO_ID.
            int.TryParse(fields[1], out result);

            return result;
        }

        public static string GetLastFileInDirectory(string directory, string pattern = "*.jpg")
        {
            if (directory.Trim().Length == 0) return string.Empty;
            // An empty pattern, or one ending in '.', returns no file, which GetIndex treats as
            // index 0.
            if (pattern.Trim().Length == 0 || pattern.Substring(pattern.Length - 1) == ".") return string.Empty;
            if (Directory.GetFiles(directory, pattern).Length == 0) return string.Empty;

            DirectoryInfo di = new DirectoryInfo(directory);
            FileInfo lastFile = di.GetFiles(pattern).OrderByDescending(f => f.LastWriteTime).First();

            return lastFile.ToString();
        }
    }
}

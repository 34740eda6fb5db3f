/*
 * Builds one MsqClient for each lane database, each pairing a connection string with the same
 * start time. InitManager creates a fresh list of four clients on every call. Host, database, user
 * and port are fixed in code, and only the password is read from App.config.
 */
using System.Collections.Generic;
using System.Configuration;

namespace SyncDataloggerTime
{
    public class ServerManager
    {
        static List<MsqClient> ClientList = null;

        public static List<MsqClient> InitManager(string startTime)
        {
            List<MsqClient> msqClients = new List<MsqClient>();
            // The lane databases' password comes from App.config.
            string password = ConfigurationManager.AppSettings["LaneDbPassword"];

            // Every client shares the same database name, user, password and port 3306, and only
            // the host differs.
            MsqClient msqClient1 = new MsqClient(GetQuery.GetConnectString("172.16.0.15", "ETC_MTC_LANE", "lane", password, 3306),
                startTime);

            MsqClient msqClient2 = new MsqClient(GetQuery.GetConnectString("172.16.0.25", "ETC_MTC_LANE", "lane", password, 3306),
                startTime);

            MsqClient msqClient3 = new MsqClient(GetQuery.GetConnectString("172.16.0.55", "ETC_MTC_LANE", "lane", password, 3306),
                startTime);
            MsqClient msqClient4 = new MsqClient(GetQuery.GetConnectString("172.16.0.65", "ETC_MTC_LANE", "lane", password, 3306),
                startTime);

            msqClients.Add(msqClient1);
            msqClients.Add(msqClient2);
            msqClients.Add(msqClient3);
            msqClients.Add(msqClient4);

            return msqClients;
        }
    }

    /// <summary>
    /// Pairs a connection string with the start time it was built with.
    /// </summary>
    public class MsqClient
    {
        public string ConnectStr { get; set; }

        public string StartTime { get; set; }

        public MsqClient(string connectstr, string startTime)
        {
            this.ConnectStr = connectstr;
            // StartTime is stored as the given text, with no parsing or checking here.
            this.StartTime = startTime;

        }
    }
}

using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SyncDataloggerTime;
using Xunit;

// LogManager's logger cache takes no lock, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDataloggerTime.Tests
{
    /// <summary>
    /// What the tests share: the schema's database and a loopback HTTP server.
    /// </summary>
    static class Lane
    {
        public static readonly string ConnectString =
            GetQuery.GetConnectString("127.0.0.1", "ETC_MTC_LANE", "lane", "lane", 3306);

        /// <summary>
        /// Polls done every 100 ms for up to 30 s.
        /// </summary>
        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>
        /// Answers every request on a free loopback port with answer(request), and gives the root URL.
        /// </summary>
        public static HttpListener Serve(Func<HttpListenerRequest, byte[]> answer, out string root)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = string.Format("http://127.0.0.1:{0}/", port);
            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    byte[] body = answer(context.Request);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}

// Stand-in for SharpSSH's Tamir.SharpSsh.Scp, which no package registry serves. It holds only the
// members that Utils.CopyFile calls and hands the upload on to SSH.NET's ScpClient (port 22).
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class Scp
    {
        private readonly ScpClient client;

        public Scp(string host, string user, string password)
        {
            client = new ScpClient(host, user, password);
        }

        public bool Connected
        {
            get { return client.IsConnected; }
        }

        public void Connect()
        {
            client.Connect();
        }

        /// <summary>
        /// Uploads localFile to remotePath on the server.
        /// </summary>
        public void To(string localFile, string remotePath)
        {
            using (var stream = File.OpenRead(localFile))
            {
                client.Upload(stream, remotePath);
            }
        }

        public void Close()
        {
            client.Disconnect();
            client.Dispose();
        }
    }
}

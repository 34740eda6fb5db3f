/*
 * Publishes byte arrays to the RabbitMQ exchange named by m_rabbitName. Initialization opens the
 * connection and channel and must run first; its errors are only logged. PushMessage sends with an
 * empty routing key and reports failure as false. GetQueueSize reads the message count of a queue
 * with the same name and reconnects when that read fails.
 */
using System;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.MessagePatterns;

namespace SyncDataloggerTime
{
    public class RabbitmqSender
    {
        public string m_server { get; set; }
        public string m_user { get; set; }
        public string m_password { get; set; }
        public int m_nPort { get; set; }
        public string m_virtualHost { get; set; }
        public string m_rabbitName { get; set; }

        private ConnectionFactory m_factory = null;
        private IConnection m_connection = null;
        private IModel m_channel;
        static private Logger logger = LogManager.GetLogger(typeof(RabbitmqSender));

        public RabbitmqSender(string server, string user, string password, int nPort, string virtualHost, string rabbitName)
        {
            m_server = server;
            m_user = user;
            m_password = password;
            m_nPort = nPort;
            m_virtualHost = virtualHost;
            m_rabbitName = rabbitName;
        }
        public void Initialization()
        {
            try
            {
                m_factory = new ConnectionFactory();
                m_factory.HostName = m_server;
                m_factory.UserName = m_user;
                m_factory.Password = m_password;
                m_factory.Protocol = Protocols.DefaultProtocol;
                m_factory.Port = m_nPort;
                m_factory.VirtualHost = m_virtualHost;
                // Automatic recovery is not enabled here, unlike in the receiver, so a dropped
                // connection stays down until GetQueueSize's failure path calls Initialization
                // again.
                m_connection = m_factory.CreateConnection();
                m_channel = m_connection.CreateModel();
            }
            catch (Exception ex)
            {
                logger.Error("Initialization : " + ex.Message);
            }
        }
        public void Disconnect()
        {
            // Reply code 200 is the AMQP code for a normal close.
            if (m_channel != null) m_channel.Close(200, "Goodbye");
            if (m_connection != null) m_connection.Close();
        }
        public bool PushMessage(byte[] bytearray)
        {
            try
            {
                // With an empty routing key, where the message goes depends on the exchange type
                // and its bindings; for example, a fanout exchange copies it to every bound queue.
                m_channel.BasicPublish(m_rabbitName, "", null, bytearray);

                return true;
            }
            catch(Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }
        public int GetQueueSize()
        {
            int ret = 0;
            try
            {
                // Re-declaring with the queue's existing settings returns its message count, and
                // differing settings make the broker reject the call. A result of 0 means either
                // an empty queue or a failure, after which the connection is aborted and rebuilt.
                RabbitMQ.Client.QueueDeclareOk queueDeclare = m_channel.QueueDeclare(m_rabbitName, true, false, false, null);
                ret = Convert.ToInt32(queueDeclare.MessageCount);
            }
            catch (Exception ex)
            {
                if (m_connection != null) m_connection.Abort();
                m_connection = null;
                Initialization();
                logger.Error("GetQueueSize : " + ex.Message);
            }
            return ret;
        }
        public bool IsConnect()
        {
            if (m_connection != null && m_connection.IsOpen) return true;
            else return false;
        }

    }
}

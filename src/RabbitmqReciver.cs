/*
 * Consumes raw message bodies from one RabbitMQ queue with manual acknowledgement. Initialization
 * must run before the other methods: it opens a connection with automatic recovery, starts a
 * queueing consumer and sets a prefetch limit. GetMessage waits up to a second for the next
 * delivery and keeps it in msg, and DeleteMessage acknowledges that same delivery, so callers pair
 * them in that order, one message at a time. GetQueueSize also serves as a health check that
 * rebuilds the connection when it fails.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace SyncDataloggerTime
{
    public class RabbitmqReciver
    {
        public string m_server { get; set; }
        public string m_user { get; set; }
        public string m_password { get; set; }
        public int m_nPort { get; set; }
        public string m_virtualHost { get; set; }
        public string m_queueName { get; set; }

        private ConnectionFactory m_factory = null;
        private IConnection m_connection = null;
        private IModel m_channel;
        private QueueingBasicConsumer m_Consumer = null;
        /// <summary>
        /// Holds the last delivery returned by GetMessage so DeleteMessage can acknowledge it; each
        /// GetMessage call clears it first.
        /// </summary>
        private BasicDeliverEventArgs msg;
        static private Logger logger = LogManager.GetLogger(typeof(RabbitmqReciver));

        public RabbitmqReciver(string server, string user, string password, int nPort, string virtualHost, string queueName)
        {
            m_server = server;
            m_user = user;
            m_password = password;
            m_nPort = nPort;
            m_virtualHost = virtualHost;
            m_queueName = queueName;
        }
        public void Initialization()
        {
            try
            {
                m_factory = new ConnectionFactory() { HostName = m_server };
                m_factory.UserName = m_user;
                m_factory.Password = m_password;
                m_factory.Port = m_nPort;
                m_factory.VirtualHost = m_virtualHost;
                m_factory.AutomaticRecoveryEnabled = true;

                m_connection = m_factory.CreateConnection();
                m_channel = m_connection.CreateModel();

                m_Consumer = new QueueingBasicConsumer(m_channel);
                // Passing false means deliveries are not auto-acknowledged; each stays
                // unacknowledged on the broker until DeleteMessage acks it, and unacknowledged
                // ones are redelivered if the channel closes.
                m_channel.BasicConsume(m_queueName, false, m_Consumer);
                // Requests a prefetch of one message, with true applying it to the channel rather
                // than to a single consumer.
                m_channel.BasicQos(0, 1, true);
            }
            catch (Exception ex)
            {
                logger.Error("Initialization : " + ex.Message);
            }
        }
        public void Disconnect()
        {
            if (m_channel != null) m_channel.Close(200, "Goodbye");
            if (m_connection != null) m_connection.Close();
        }
        public byte[] GetMessage()
        {
            msg = null;
            byte[] ba = null;

            try
            {
                // Dequeue returns false when its 1000 ms timeout passes; a timeout or a null
                // delivery both give null, which callers read as no message.
                if (!m_Consumer.Queue.Dequeue(1000, out msg) || msg == null) return null;

                ba = msg.Body;
            }
            catch (Exception ex)
            {
                logger.Error("GetMessage : " + ex.Message);
            }

            return ba;
        }
        public void DeleteMessage()
        {
            m_channel.BasicAck(msg.DeliveryTag, false);
            msg = null;
        }
        public bool PushMessage(byte[] bytearray)
        {
            try
            {
                // The queue name is used as the exchange name here, with an empty routing key;
                // failures return false without logging.
                m_channel.BasicPublish(m_queueName, "", null, bytearray);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public int GetQueueSize()
        {
            int ret = 0;
            try
            {
                // Re-declaring the queue with its existing durable, non-exclusive, non-auto-delete
                // settings returns the current message count; differing settings make the broker
                // reject the call.
                RabbitMQ.Client.QueueDeclareOk queueDeclare = m_channel.QueueDeclare(m_queueName, true, false, false, null);
                ret = Convert.ToInt32(queueDeclare.MessageCount);
            }
            catch (Exception ex)
            {
                // On any failure the connection is aborted and rebuilt through Initialization, and
                // 0 is returned, so 0 can also mean the size could not be read.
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

/*
 * Exercises RabbitmqSender and RabbitmqReciver against a RabbitMQ broker on localhost with the
 * guest account. DeclareQueue sets up a new fanout exchange and a queue of the same name in a
 * given virtual host before the classes under test connect, so each test works on its own empty
 * queue. The tests cover publishing and counting, a closed port, ordered delivery in which only
 * DeleteMessage acknowledges, and reconnection when a queue declaration doesn't match.
 */
using System;
using System.IO;
using System.Text;
using RabbitMQ.Client;
using SyncDataloggerTime;
using Xunit;

namespace SyncDataloggerTime.Tests
{
    public class RabbitmqTests
    {
        /// <summary>
        /// The caller's broker layout: a fanout exchange and a queue of one new name, bound.
        /// </summary>
        static string DeclareQueue(string virtualHost, bool durable = true)
        {
            // A GUID suffix keeps the queues of different tests and runs apart.
            string name = "lane-" + Guid.NewGuid().ToString("N");
            var factory = new ConnectionFactory() { HostName = "localhost", VirtualHost = virtualHost };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // The exchange is durable and bound to the queue with an empty routing key, which
                // a fanout exchange ignores. Every message published to the exchange therefore
                // lands in the queue.
                channel.ExchangeDeclare(name, ExchangeType.Fanout, true);
                // Not exclusive and not auto-deleted, so the queue outlives this setup connection
                // and is there for the classes under test.
                channel.QueueDeclare(name, durable, false, false, null);
                channel.QueueBind(name, name, "");
            }
            return name;
        }

        /// <summary>
        /// Open TCP connections from this machine to the broker's port 5672 (hex 1628).
        /// </summary>
        static int BrokerConnections()
        {
            int count = 0;
            foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                foreach (string line in File.ReadAllLines(table))
                {
                    // The header line of each table has no address in its third field, so it never
                    // matches.
                    string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The third field is the remote address and port in hex, and the fourth is the
                    // connection state. Only connected sockets to the broker port are counted.
                    if (fields[2].EndsWith(":1628") && fields[3] == "01") count++;
                }
            return count;
        }

        static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        [Fact]
        public void SenderPushesAndCountsMessages()
        {
            // The sender gets the name of the exchange and queue just declared.
            var sender = new RabbitmqSender("localhost", "guest", "guest", 5672, "/", DeclareQueue("/"));
            sender.Initialization();
            Assert.True(sender.IsConnect());
            Assert.True(sender.PushMessage(Bytes("one")));
            Assert.True(sender.PushMessage(Bytes("two")));
            // The broker counts a routed message a moment after the publish.
            Assert.True(Lane.WaitFor(() => sender.GetQueueSize() == 2));
            sender.Disconnect();
            Assert.False(sender.IsConnect());
        }

        [Fact]
        public void SenderOnAClosedPortIsNotConnected()
        {
            // Port 1 refuses the connection. Initialization doesn't throw, and both IsConnect and
            // PushMessage report false.
            var sender = new RabbitmqSender("localhost", "guest", "guest", 1, "/", DeclareQueue("/"));
            sender.Initialization();
            Assert.False(sender.IsConnect());
            Assert.False(sender.PushMessage(Bytes("lost")));
        }

        [Fact]
        public void ReceiverGetsInOrderAndOnlyAcknowledgedMessagesStayGone()
        {
            // A virtual host other than "/" shows that the receiver applies the one it is given.
            string queue = DeclareQueue("lane");
            var sender = new RabbitmqSender("localhost", "guest", "guest", 5672, "lane", queue);
            sender.Initialization();
            sender.PushMessage(Bytes("first"));
            sender.PushMessage(Bytes("second"));
            sender.Disconnect();

            // A receiver on the same virtual host reads the two messages in the order they were
            // published.
            var reciver = new RabbitmqReciver("localhost", "guest", "guest", 5672, "lane", queue);
            reciver.Initialization();
            Assert.True(reciver.IsConnect());
            Assert.Equal(Bytes("first"), reciver.GetMessage());
            // DeleteMessage acknowledges the message just taken. The second message is read but
            // left unacknowledged.
            reciver.DeleteMessage();
            Assert.Equal(Bytes("second"), reciver.GetMessage());
            reciver.Disconnect();

            // "second" was never acknowledged, so it comes back after a reconnect; "first" does not.
            reciver = new RabbitmqReciver("localhost", "guest", "guest", 5672, "lane", queue);
            reciver.Initialization();
            Assert.Equal(Bytes("second"), reciver.GetMessage());
            reciver.DeleteMessage();
            // An empty queue gives null from GetMessage and zero from GetQueueSize.
            Assert.Null(reciver.GetMessage());
            Assert.Equal(0, reciver.GetQueueSize());

            // The receiver can also publish, and it reads back its own message.
            Assert.True(reciver.PushMessage(Bytes("third")));
            Assert.Equal(Bytes("third"), reciver.GetMessage());
            reciver.DeleteMessage();
            reciver.Disconnect();
            Assert.False(reciver.IsConnect());
        }

        [Fact]
        public void GetQueueSizeOnAMismatchedQueueReconnectsAndClosesTheOldConnection()
        {
            // The queue is not durable, so the durable QueueDeclare in GetQueueSize fails.
            string queue = DeclareQueue("/", false);
            var sender = new RabbitmqSender("localhost", "guest", "guest", 5672, "/", queue);
            var reciver = new RabbitmqReciver("localhost", "guest", "guest", 5672, "/", queue);
            sender.Initialization();
            reciver.Initialization();
            // Counts broker connections while both clients are up, as the baseline for after the
            // failed size queries.
            int open = BrokerConnections();

            // Each failed declare gives a size of zero, and the client reconnects.
            Assert.Equal(0, sender.GetQueueSize());
            Assert.Equal(0, reciver.GetQueueSize());

            Assert.True(sender.IsConnect() && reciver.IsConnect());
            // Both clients still report connected, and the count returns to its baseline. So each
            // old connection was closed, not left open beside the new one.
            Assert.True(Lane.WaitFor(() => BrokerConnections() == open));
            sender.Disconnect();
            reciver.Disconnect();
        }
    }
}

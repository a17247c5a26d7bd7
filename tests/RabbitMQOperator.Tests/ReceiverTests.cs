/*
 * Runs RabbitMQReceiver against a broker on localhost. Each test starts a receiver whose handler
 * puts every ReceiveMessageArgs into a BlockingCollection, publishes on its own channel, and then
 * waits a bounded time to take the message. The tests cover how message properties reach the args,
 * NAck against Ack, quorum declaration, answering a broadcast, swapping params on a running
 * receiver, and starting again after the broker drops the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using LogCmdlet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Workers;
using SharedModels.Entities;
using Xunit;

namespace RabbitMQOperator.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// Every wait is capped at ten seconds, so a message that never arrives fails the test
        /// instead of hanging it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        static RabbitMQConnectionParams Params(string queue, string queueType = null) =>
            new RabbitMQConnectionParams("localhost", "guest", "guest", "/", queue, "test.reply", 5672, 1, false, queueType, new SymmetricCrypt(new DPAPIWorker()));

        /// <summary>
        /// The handlers are attached before Run, so no delivery or error is raised before anything
        /// listens for it.
        /// </summary>
        static RabbitMQReceiver Receiver(RabbitMQConnectionParams connectionParams, CommunicationType type, BlockingCollection<ReceiveMessageArgs> received)
        {
            var receiver = new RabbitMQReceiver(connectionParams, type, LogHelper.LogManager);
            receiver.OnRequestReceived += (s, e) => received.Add(e);
            receiver.OnError += (s, message) => Console.WriteLine(message);
            receiver.Run();
            return receiver;
        }

        [Fact]
        public void DataRequestReachesTheHandlerAndAckRemovesItWhileNAckPutsItBack()
        {
            // The queue is deleted first, so a declaration or messages left by an earlier run
            // cannot affect the result.
            Broker.Delete("test.receiver.data");
            var received = new BlockingCollection<ReceiveMessageArgs>();
            using (var receiver = Receiver(Params("test.receiver.data"), CommunicationType.Data, received))
            using (var channel = Broker.Channel())
            {
                var properties = channel.CreateBasicProperties();
                properties.ReplyTo = "test.reply";
                properties.CorrelationId = "c1";
                // The receiver is expected to expose API_NAME as Operation and __TypeId__ as
                // TypeId, and the reply-to and correlation id are checked beside them.
                properties.Headers = new Dictionary<string, object> { ["API_NAME"] = "SEARCH", ["__TypeId__"] = "org.x.UserSearchRequest" };
                channel.BasicPublish("", "test.receiver.data", properties, Encoding.UTF8.GetBytes("{\"RequestId\":\"r1\"}"));

                Assert.True(received.TryTake(out var first, Wait));
                Assert.Equal("{\"RequestId\":\"r1\"}", first.Message);
                Assert.Equal("SEARCH", first.Operation);
                Assert.Equal("org.x.UserSearchRequest", first.TypeId);
                Assert.Equal("c1", first.CorrelationId);
                Assert.Equal("test.reply", first.ReplyToUrl);
                // NAck returns the message to the queue, so with prefetch 1 the same body is
                // delivered again and taken as the second item.
                first.NAck();

                Assert.True(received.TryTake(out var again, Wait));
                Assert.Equal(first.Message, again.Message);
                again.Ack();
            }
            // After the Ack and the disposal the queue must be empty, which is why Get returns
            // null.
            Assert.Null(Broker.Get("test.receiver.data"));
        }

        [Fact]
        public void QueueTypeQuorumDeclaresAQuorumQueue()
        {
            Broker.Delete("test.receiver.quorum");
            using (Receiver(Params("test.receiver.quorum", "Quorum"), CommunicationType.Data, new BlockingCollection<ReceiveMessageArgs>()))
            using (var channel = Broker.Channel())
            {
                // Declaring the existing queue again with x-queue-type classic must fail with
                // OperationInterruptedException. This holds only if the receiver declared the
                // queue as quorum from the mixed-case "Quorum".
                Assert.Throws<OperationInterruptedException>(() => channel.QueueDeclare("test.receiver.quorum", true, false, false, new Dictionary<string, object> { ["x-queue-type"] = "classic" }));
            }
        }

        [Fact]
        public void BroadcastIsReceivedAndAnsweredOnTestConnectorReplyQueue()
        {
            using (var channel = Broker.Channel())
            {
                // Both topic exchanges are declared here. The reply queue is bound to
                // CONNECTOR_EXCHANGE with its own name as routing key, so the broadcast sender's
                // reply lands in that queue.
                channel.ExchangeDeclare("CONNECTOR_BROADCAST_EXCHANGE", "topic", true);
                channel.ExchangeDeclare("CONNECTOR_EXCHANGE", "topic", true);
                Broker.Declare("TestConnectorReplyQueue");
                channel.QueueBind("TestConnectorReplyQueue", "CONNECTOR_EXCHANGE", "TestConnectorReplyQueue");
            }
            var connectionParams = Params("TestBroadcastQueue");
            var broadcastSender = new RabbitMQBroadcastSender(connectionParams, LogHelper.LogManager);
            var received = new BlockingCollection<ReceiveMessageArgs>();
            using (var receiver = Receiver(connectionParams, CommunicationType.BroadcastDashboard, received))
            using (var channel = Broker.Channel())
            {
                var properties = channel.CreateBasicProperties();
                properties.CorrelationId = "c2";
                // The routing key has the queue name between two other words, and the receiver's
                // binding is expected to match it.
                channel.BasicPublish("CONNECTOR_BROADCAST_EXCHANGE", "a.TestBroadcastQueue.b", properties, Encoding.UTF8.GetBytes("{\"IdentityValue\":\"ping\"}"));

                Assert.True(received.TryTake(out var broadcast, Wait));
                var request = JsonConvert.DeserializeObject<RequestParams>(broadcast.Message);
                // These are the same steps as the example connector's broadcast handler:
                // deserialize, build a single reply, send it with the correlation id, then ack.
                broadcastSender.SendRequest(new ResponseBuilder(LogHelper.LogManager).BuildSingleResponse(new PowerShellExecutionResult(), request), request.RequestId, correlationId: broadcast.CorrelationId);
                broadcast.Ack();
            }

            // Value throws if no reply reached the queue, which fails the test.
            var reply = Broker.Get("TestConnectorReplyQueue").Value;
            Assert.Equal("TestConnection", Broker.Header(reply.Properties, "API_NAME"));
            Assert.Equal("org.openiam.idm.srvc.mngsys.dto.ConnectorReplyDto", Broker.Header(reply.Properties, "__TypeId__"));
            Assert.Equal("c2", reply.Properties.CorrelationId);
            // The identity in the reply is the IdentityValue that the broadcast carried.
            Assert.Equal("ping", (string)JObject.Parse(reply.Body)["identity"]);
        }

        [Fact]
        public void NewParamsOnABroadcastReceiverBindTheNewNameAndLeaveTheCallersParams()
        {
            using (var channel = Broker.Channel())
            {
                channel.ExchangeDeclare("CONNECTOR_BROADCAST_EXCHANGE", "topic", true);
            }
            var received = new BlockingCollection<ReceiveMessageArgs>();
            var newParams = Params("TestBroadcastQueueNew");
            using (var receiver = Receiver(Params("TestBroadcastQueueOld"), CommunicationType.BroadcastDashboard, received))
            using (var channel = Broker.Channel())
            {
                // New params are set on a receiver that is already running. A broadcast routed
                // with only the new name must then still be delivered.
                receiver.SetConnectionParams(newParams);
                channel.BasicPublish("CONNECTOR_BROADCAST_EXCHANGE", "a.TestBroadcastQueueNew.b", null, Encoding.UTF8.GetBytes("{}"));

                Assert.True(received.TryTake(out var broadcast, Wait));
                broadcast.Ack();
            }
            // The caller's params object must come out unchanged, with the same queue name and a
            // null ExchangeName, so the receiver does not write its broadcast settings into it.
            Assert.Equal("TestBroadcastQueueNew", newParams.SendQueueName);
            Assert.Null(newParams.ExchangeName);
        }

        [Fact]
        public void RunAfterTheBrokerDropsTheConnectionLeavesOneConsumer()
        {
            // A separate vhost means that closing connections below affects only this test's
            // connection.
            Broker.Ctl("add_vhost", "test-drop");
            Broker.Ctl("set_permissions", "-p", "test-drop", "guest", ".*", ".*", ".*");
            var connectionParams = new RabbitMQConnectionParams("localhost", "guest", "guest", "test-drop", "test.receiver.drop", null, 5672, 1, false, null, new SymmetricCrypt(new DPAPIWorker()));
            using (var receiver = Receiver(connectionParams, CommunicationType.Data, new BlockingCollection<ReceiveMessageArgs>()))
            {
                Broker.Ctl("close_all_connections", "-p", "test-drop", "test");
                // The test waits until the receiver reports itself closed before it calls Run
                // again.
                Assert.True(SpinWait.SpinUntil(() => !receiver.IsOpen, Wait));
                // Run after the drop, together with the client library's own recovery, must leave
                // exactly one consumer on the queue rather than two.
                receiver.Run();
                // The client library retries a dropped connection after 5 s.
                Thread.Sleep(TimeSpan.FromSeconds(7));

                // A fresh connection to the vhost reads the consumer count with a passive declare,
                // which does not change the queue.
                using (var connection = new ConnectionFactory { HostName = "localhost", VirtualHost = "test-drop" }.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    Assert.Equal(1u, channel.QueueDeclarePassive("test.receiver.drop").ConsumerCount);
                }
            }
        }

        [Fact]
        public void BroadcastReceiverWithoutQueueNameThrowsOnRun()
        {
            // With an empty queue name, Run on a broadcast receiver must throw. Assert.Throws
            // needs the exact type, so this must be Exception itself and not a subclass.
            var receiver = new RabbitMQReceiver(Params(""), CommunicationType.BroadcastDashboard, LogHelper.LogManager);

            Assert.Throws<Exception>(() => receiver.Run());
        }
    }
}

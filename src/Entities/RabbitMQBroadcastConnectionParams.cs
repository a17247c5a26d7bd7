/*
 * Connection settings used for the broadcast channel, built either by copying existing settings or
 * from the application configuration. The configuration constructor reads the broker host,
 * credentials, virtual host, port and TLS flag from the configuration. It takes the queue data
 * from the first configured queue.
 */
using ConfigManager;
using CryptCmdlet.API;
using SharedModels;
using SharedModels.ConfigEntities;
using RabbitMQOperator.Extensions;
using RabbitMQ.Client;

namespace RabbitMQOperator.Entities
{
    public class RabbitMQBroadcastConnectionParams : RabbitMQConnectionParams
    {
        public RabbitMQBroadcastConnectionParams(RabbitMQConnectionParams connectionParams) : base(connectionParams) { }
        public RabbitMQBroadcastConnectionParams(string host, string username, string password, string virtualHost, string sendQueueName, string receiveQueueName, ushort port, ushort prefetchCount, bool isTLSEnabled, string queueType, SymmetricCrypt crypt) : base(host, username, password, virtualHost, sendQueueName, receiveQueueName, port, prefetchCount, isTLSEnabled, queueType, crypt) { }
        /// <summary>
        /// The main queue's receive queue becomes the send queue name and the fixed text becomes
        /// the receive queue name. Because of that, the base check that at least one queue name is
        /// set always passes, even when GetMainQueue returns null. Prefetch is fixed at 1, and a
        /// missing main queue also leaves QueueType null. Values with an 'enc:' prefix are
        /// decrypted with crypt by the base constructor.
        /// </summary>
        public RabbitMQBroadcastConnectionParams(Configurator<ConfigInstance> configurator, SymmetricCrypt crypt) : this(configurator.Config.RabbitMQHost,
                                                                                                                         configurator.Config.RabbitMQUsername,
                                                                                                                         configurator.Config.RabbitMQPassword,
                                                                                                                         configurator.Config.RabbitMQVhost,
                                                                                                                         configurator.Config.RabbitMQQueues.GetMainQueue()?.RabbitMQReceiveQueue,
                                                                                                                         $"Not cofigured",
                                                                                                                         configurator.Config.RabbitMQPort,
                                                                                                                         1,
                                                                                                                         configurator.Config.IsTLSEnabled,
                                                                                                                         configurator.Config.RabbitMQQueues.GetMainQueue()?.QueueType,
                                                                                                                         crypt)
        {

        }
    }
}

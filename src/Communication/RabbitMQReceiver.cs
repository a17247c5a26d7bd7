/*
 * Consumes messages from a RabbitMQ queue and raises each one as a ReceiveMessageArgs event,
 * leaving acknowledgment to the handler. The constructor keeps the connection parameters and, for
 * broadcast receivers, rewrites them to a per-connector queue bound to a shared exchange. Run then
 * connects, declares the queue and starts a consumer with manual acks. HandleMessage passes this
 * receiver as the IAknowledgment along with the delivery tag, so Ack or NAck on the args settles
 * the message on the same channel. SetConnectionParams swaps parameters and reconnects, while
 * Disconnect and Dispose detach handlers and close the connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;

namespace RabbitMQOperator.Communication
{
    class RabbitMQReceiver : IReceiver<ReceiveMessageArgs>, IDisposable, IAknowledgment
    {
        private ILogManager _logManager;
        private IModel _channel;
        private IConnection _connection;
        private ConnectionFactory _connectionFactory;
        private EventingBasicConsumer _consumer;
        /// <summary>
        /// Parameters used by every Connect; for broadcast receivers they already carry the rewrite
        /// from ApplyBroadcastSettings.
        /// </summary>
        private RabbitMQConnectionParams _brokerCredentials;
        private CommunicationType _receiverType;

        public event EventHandler<ReceiveMessageArgs> OnRequestReceived;
        public event EventHandler<string> OnError;
        public event EventHandler<string> OnInfo;
        /// <summary>
        /// Cleared only in the constructor, when a broadcast receiver has no queue name, and
        /// Connect then throws. Being readonly, it cannot be restored later, so SetConnectionParams
        /// on such a receiver still fails inside Connect.
        /// </summary>
        readonly bool _isConfigured = true;
        /// <summary>
        /// Throws for a null log manager, null parameters, or a receiverType outside the two enum
        /// members, such as a value cast from 0. A broadcast receiver with an empty SendQueueName
        /// does not throw here. It logs an error, and the failure surfaces when Run calls Connect.
        /// </summary>
        public RabbitMQReceiver(RabbitMQConnectionParams connectionParams, CommunicationType receiverType, ILogManager logManager)
        {
            _logManager = logManager ?? throw new ArgumentNullException("logManager should be set for 'RabbitMQReceiver' ctor");
            _brokerCredentials = connectionParams?.DeepCopy() ?? throw new ArgumentNullException("connectionParams should be set for 'RabbitMQReceiver' ctor");
            if (receiverType != CommunicationType.Data && receiverType != CommunicationType.BroadcastDashboard)
            {
                throw new ArgumentException($"receiverType should be either {CommunicationType.BroadcastDashboard} or {CommunicationType.Data}, but was '{receiverType}'");
            }

            _receiverType = receiverType;

            if (_receiverType == CommunicationType.BroadcastDashboard)
            {
                if (string.IsNullOrEmpty(_brokerCredentials.SendQueueName))
                {
                    _logManager.WriteDBLog(LogCmdlet.LogMessageType.ERROR, "Broadcast queue name is empty");
                    _isConfigured = false;
                    return;
                }

                ApplyBroadcastSettings();
            }
        }

        /// <summary>
        /// Order matters: RoutingKey is built from the original SendQueueName before that field is
        /// overwritten. With SendQueueName "dash", the key becomes "*.dash.*" and the queue becomes
        /// "BROADCAST_QUEUE_" plus the connector GUID. Because the queue is non-durable and
        /// auto-delete, the broker removes it once its last consumer goes away.
        /// </summary>
        private void ApplyBroadcastSettings()
        {
            _brokerCredentials.ExchangeName = "CONNECTOR_BROADCAST_EXCHANGE";
            _brokerCredentials.RoutingKey = $"*.{_brokerCredentials.SendQueueName}.*";
            _brokerCredentials.Durable = false;
            _brokerCredentials.Exclusive = false;
            _brokerCredentials.AutoDelete = true;
            _brokerCredentials.SendQueueName = "BROADCAST_QUEUE_" + Helper.Constants.ConnectorGuid.ToString();
        }

        /// <summary>
        /// True only while both connection and channel exist and report open. An exception during
        /// the check is reported through OnError and counts as closed.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    if (_connection == null || _channel == null)
                    {
                        return false;
                    }
                    return _connection.IsOpen && _channel.IsOpen;
                }
                catch (Exception e)
                {
                    OnError?.Invoke(this, $"IsOpen connection status = false due to exception '{e}'");
                    return false;
                }
            }
        }

        /// <summary>
        /// Disconnect runs first, so a repeated Run or SetConnectionParams never leaves an earlier
        /// connection open beside the new one. The unconfigured check comes after it, so even a
        /// failing call tears down the old connection.
        /// </summary>
        private void Connect()
        {
            Disconnect();
            if (!_isConfigured)
            {
                throw new Exception(
                    $"Custom exception: RabbitMQ receiver not configured, receiver type: '{_receiverType}', queue: {_brokerCredentials.SendQueueName}");
            }
            _logManager?.WriteDBLog(0, $"Running Connect for RabbitMQ receiver type '{_receiverType}', queue: {_brokerCredentials.SendQueueName}");
            _connectionFactory = new ConnectionFactory
            {
                HostName = _brokerCredentials.BrokerHost,
            };

            // Virtual host, user name and password are set only when non-blank; otherwise the
            // ConnectionFactory keeps its own defaults.
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerVirtualHost))
            {
                _connectionFactory.VirtualHost = _brokerCredentials.BrokerVirtualHost;
            }
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerUsername))
            {
                _connectionFactory.UserName = _brokerCredentials.BrokerUsername;
            }
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerPassword))
            {
                _connectionFactory.Password = _brokerCredentials.BrokerPassword;
            }

            _connectionFactory.Port = _brokerCredentials.Port;

            // Allows TLS 1.2 or 1.3, with the broker host as the expected server name. Accepting
            // no policy errors means the certificate must validate and match that name, or
            // CreateConnection fails.
            if (_brokerCredentials.IsTLSEnabled)
            {
                _logManager?.WriteDBLog(0, $"This is TLS connection for receiver '{_receiverType}', queue: {_brokerCredentials.SendQueueName}");
                _connectionFactory.Ssl.Enabled = true;
                _connectionFactory.Ssl.ServerName = _brokerCredentials.BrokerHost;

                _connectionFactory.Ssl.Version = (SslProtocols.Tls13 | SslProtocols.Tls12);
                _connectionFactory.Ssl.AcceptablePolicyErrors = SslPolicyErrors.None;
            }
            else
            {
                _logManager?.WriteDBLog(0, $"This is cleartext connection for receiver '{_receiverType}', queue:  {_brokerCredentials.SendQueueName}");
            }
            // Broker events are forwarded to OnError or OnInfo; Disconnect removes exactly these
            // four handlers.
            _connection = _connectionFactory.CreateConnection();
            _connection.ConnectionShutdown += Connection_ConnectionShutdown;
            _connection.ConnectionBlocked += Connection_ConnectionBlocked;
            _connection.ConnectionUnblocked += Connection_ConnectionUnblocked;
            _connection.CallbackException += Connection_CallbackException;

            _channel = _connection.CreateModel();
            _channel.CallbackException += Channel_CallbackException;

            // A prefetch size of 0 sets no byte limit, PrefetchCount caps unacknowledged
            // deliveries (0 means no cap), and global false applies the cap per consumer. With
            // manual acks, a handler that never settles its messages stops new deliveries once the
            // cap is reached.
            _channel.BasicQos(0, _brokerCredentials.PrefetchCount, false);

            if (_receiverType == CommunicationType.BroadcastDashboard)
            {
                // Uses the rewritten flags and Arguments. If a queue with this name already exists
                // with different settings, the broker rejects the declare and closes the channel.
                _channel.QueueDeclare(queue: _brokerCredentials.SendQueueName, durable: _brokerCredentials.Durable, exclusive: _brokerCredentials.Exclusive, autoDelete: _brokerCredentials.AutoDelete, arguments: _brokerCredentials.Arguments);
                _channel.QueueBind(queue: _brokerCredentials.SendQueueName, exchange: _brokerCredentials.ExchangeName, routingKey: _brokerCredentials.RoutingKey);
            }
            else if (_receiverType == CommunicationType.Data)
            {                
                // Data queues get only a queue-type argument: x-queue-type is set to quorum when
                // QueueType equals "quorum" exactly (case-sensitive), and
                // _brokerCredentials.Arguments is not passed.
                Dictionary<string, object> arguments = new Dictionary<string, object>();
                if (string.Equals(_brokerCredentials.QueueType, "quorum"))
                {
                    arguments.Add("x-queue-type", "quorum");
                }
                _channel.QueueDeclare(queue: _brokerCredentials.SendQueueName, durable: _brokerCredentials.Durable, exclusive: _brokerCredentials.Exclusive, autoDelete: _brokerCredentials.AutoDelete, arguments: arguments);
            }
            else
            {
                throw new ArgumentException(
                    $"Unexpected {nameof(_receiverType)}='{_receiverType}'. Do not know how to establish connecton of that type.");
            }

            _consumer = new EventingBasicConsumer(_channel);
            _consumer.Received += Consumer_Received;
            // autoAck false keeps each delivery unacknowledged until a handler calls Ack or NAck
            // on its ReceiveMessageArgs. For broadcast receivers, SendQueueName here is the
            // rewritten per-connector name.
            _channel.BasicConsume(queue: _brokerCredentials.SendQueueName,
                                    autoAck: false,
                                    consumer: _consumer);
        }

        public void Run()
        {
            Connect();
        }

        /// <summary>
        /// Disconnects before anything else. A null or non-RabbitMQConnectionParams argument
        /// therefore leaves the receiver disconnected with null parameters, reported through
        /// OnError.
        /// </summary>
        public void SetConnectionParams(object connectionPatams)
        {
            Disconnect();

            // A deep copy and the broadcast rewrite, as in the ctor.
            _brokerCredentials = (connectionPatams as RabbitMQConnectionParams)?.DeepCopy();

            if (_brokerCredentials == null)
            {
                OnError?.Invoke(this, "Cannot cast new connectionPatams to RabbitMQConnectionParams at SetConnectionParams. Connection cannot be established");
                return;
            }

            if (_receiverType == CommunicationType.BroadcastDashboard)
            {
                ApplyBroadcastSettings();
            }

            Connect();
        }               
        
        #region Broker events
        /// <summary>
        /// Broker callbacks become text events: callback exceptions and blocking go to OnError,
        /// unblocking and shutdown go to OnInfo.
        /// </summary>
        private void Channel_CallbackException(object sender, CallbackExceptionEventArgs e)
        {
            OnError?.Invoke(this, $"Broker Channel exception: {e.Exception.ToString()}");
        }
                
        private void Connection_CallbackException(object sender, CallbackExceptionEventArgs e)
        {
            OnError?.Invoke(this, $"Broker Connection exception: {e.Exception.ToString()}");
        }
                
        private void Connection_ConnectionUnblocked(object sender, EventArgs e)
        {
            OnInfo?.Invoke(this, $"Broker Connection unblocked");
        }
       
        private void Connection_ConnectionBlocked(object sender, RabbitMQ.Client.Events.ConnectionBlockedEventArgs e)
        {
            OnError?.Invoke(this, $"Broker Connection blocked. The reason is - '{e.Reason}'");
        }
        
        private void Connection_ConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            OnInfo?.Invoke(this, $"Broker Connection shutdown: {e.ReplyText}, code {e.ReplyCode}");
        }
        #endregion
        
        private void Consumer_Received(object sender, BasicDeliverEventArgs e)
        {
            HandleMessage(e);
        }

        /// <summary>
        /// Builds one ReceiveMessageArgs per delivery. Missing APIName, ReplyTo and __TypeId__
        /// values become empty strings, and the delivery tag travels with the args so the handler
        /// can settle the message.
        /// </summary>
        private void HandleMessage(BasicDeliverEventArgs e)
        {
            string typeId = "";
            var msg = Encoding.UTF8.GetString(e.Body.ToArray());
            // Header values must be byte arrays, which is how the client delivers string headers.
            // A value of another type gives null from the as cast, and Encoding.GetString then
            // throws.
            string operation = e.BasicProperties.Headers?.ContainsKey(Helper.Constants.HeaderConstants.APIName) == true ? Encoding.UTF8.GetString(e.BasicProperties.Headers[Helper.Constants.HeaderConstants.APIName] as byte[]) : string.Empty;
            string replyTo = !string.IsNullOrEmpty(e.BasicProperties.ReplyTo) ? e.BasicProperties.ReplyTo : string.Empty;

            if (e.BasicProperties.Headers?.ContainsKey("__TypeId__") == true)
            {
                typeId = Encoding.UTF8.GetString(e.BasicProperties.Headers["__TypeId__"] as byte[]);
            }

            // The replyTo overload is chosen only when ReplyTo is non-empty; otherwise ReplyToUrl
            // stays null rather than empty.
            ReceiveMessageArgs args = !string.IsNullOrEmpty(replyTo) ?
                new ReceiveMessageArgs(msg, operation, replyTo, this, e.DeliveryTag) : new ReceiveMessageArgs(msg, operation, this, e.DeliveryTag);
            args.TypeId = typeId;
            if (!string.IsNullOrWhiteSpace(e.BasicProperties.CorrelationId))
            {
                args.CorrelationId = e.BasicProperties.CorrelationId;
            }
            // With no subscriber, the delivery is neither acked nor nacked and stays
            // unacknowledged on the channel.
            if (OnRequestReceived != null)
            {
                OnRequestReceived(this, args);
            }
        }

        public object GetConnectionParameters()
        {
            return _brokerCredentials;
        }

        /// <summary>
        /// Every step checks for null, so a second call, or one before Connect, only logs. _channel
        /// is not cleared, yet IsOpen reports false afterwards because _connection is null.
        /// </summary>
        public void Disconnect()
        {
            _logManager?.WriteDBLog(0, $"Running Disconnect for RabbitMQ receiver type '{_receiverType}', queue:  {_brokerCredentials?.SendQueueName}");
            if (_consumer != null)
            {
                _consumer.Received -= Consumer_Received;
            }
                                    
            if (_connection != null)
            {
                _connection.ConnectionShutdown -= Connection_ConnectionShutdown;
                _connection.ConnectionBlocked -= Connection_ConnectionBlocked;
                _connection.ConnectionUnblocked -= Connection_ConnectionUnblocked;
                _connection.CallbackException -= Connection_CallbackException;
            }

            if (_connection != null && _connection.IsOpen)
            {
                _connection.Close();
            }
            // Disposing also stops the recovery of a connection that the broker dropped.
            _connection?.Dispose();
            _connection = null;
        }

        /// <summary>
        /// After Disconnect, every subscriber is removed from the three events and the parameters
        /// and log manager are dropped. A later Run would fail on the null parameters.
        /// </summary>
        public void Dispose()
        {
            Disconnect();

            #region unsubscribe all
            if (OnRequestReceived != null)
            {
                foreach (var d in OnRequestReceived.GetInvocationList())
                {
                    OnRequestReceived -= d as EventHandler<ReceiveMessageArgs>;
                }
                OnRequestReceived = null;
            }

            if (OnInfo != null)
            {
                foreach (var d in OnInfo.GetInvocationList())
                {
                    OnInfo -= d as EventHandler<string>;
                }
                OnInfo = null;
            }

            if (OnError != null)
            {
                foreach (var d in OnError.GetInvocationList())
                {
                    OnError -= d as EventHandler<string>;
                }
                OnError = null;
            }
            #endregion

            _connectionFactory = null;
            _consumer = null;
            _brokerCredentials = null;
            _logManager = null;
        }

        /// <summary>
        /// Exceptions are swallowed because one escaping a finalizer would end the process.
        /// </summary>
        ~RabbitMQReceiver()
        {
            try
            {
                Dispose();
            }
            catch { }
        }

        public override string ToString()
        {
            return $"RebbitMQReceiver, type {_receiverType}";
        }

        /// <summary>
        /// param must be the boxed ulong delivery tag that HandleMessage stored; unboxing anything
        /// else throws InvalidCastException. multiple false acknowledges only this one delivery.
        /// </summary>
        public void Ack(object param)
        {
            if (param == null)
            {
                OnError?.Invoke(this, "Received null param at Ack. Skiping Ack operation");
                return;
            }

            ulong tag = (ulong)param;
            if (_channel != null)
            {
                _channel.BasicAck(tag, false);
            }
            else
            {
                OnError?.Invoke(this, $"Cannot ACK delivery tag '{tag}' due to _channel is NULL");
            }
        }

        public void NAck(object param)
        {
            if (param == null)
            {
                OnError?.Invoke(this, "Received null param at NAck. Skiping NAck operation");
                return;
            }

            ulong tag = (ulong)param;
            if (_channel != null)
            {
                // requeue true returns the message to the queue for redelivery instead of
                // discarding it, and multiple false limits this to the one tag.
                _channel.BasicNack(tag, false, true);
            }
            else
            {
                OnError?.Invoke(this, $"Cannot NACK delivery tag '{tag}' due to _channel is NULL");
            }
        }
    }
}

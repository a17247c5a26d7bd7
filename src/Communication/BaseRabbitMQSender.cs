/*
 * Holds the connection settings, message headers and log manager that RabbitMQ senders share. It
 * also turns the settings into a RabbitMQ.Client ConnectionFactory. Subclasses implement
 * SendRequest and call SetupConnectionFactory to open connections. The constructor rejects a null
 * log manager or null settings. Dispose nulls every field, so a sender must not be used or
 * disposed again after it.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Net.Security;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using RabbitMQ.Client;
using LogCmdlet.API.Interfaces;

namespace RabbitMQOperator.Communication
{
    abstract class BaseRabbitMQSender : ISender, IDisposable
    {
        protected RabbitMQConnectionParams _connectionParams;
        /// <summary>
        /// Empty after construction; subclasses fill it with the headers they attach to the
        /// messages they publish.
        /// </summary>
        protected Dictionary<string, object> _headers;
        protected ILogManager _logManager;

        public BaseRabbitMQSender(RabbitMQConnectionParams connectorParams, ILogManager logManager)
        {
            _logManager = logManager ?? throw new ArgumentNullException($"logManager should be set for '{nameof(BaseRabbitMQSender)}' ctor");
            _connectionParams = connectorParams ?? throw new ArgumentNullException(nameof(connectorParams), $"connectorParams cannot be null at ctor {nameof(BaseRabbitMQSender)}");
            _headers = new Dictionary<string, object>();
        }

        public abstract void SendRequest(string message, string requestId, string queueName = null, string operation = null, string typeId = null, string correlationID = null);
        public virtual bool LogResponse { get; set; }

        public virtual void Dispose()
        {
            _headers.Clear();
            _headers = null;
            _connectionParams = null;
            _logManager = null;
        }


        /// <summary>
        /// A blank username, password or virtual host leaves the ConnectionFactory default in
        /// place, while Port is always copied from the settings.
        /// </summary>
        protected RabbitMQ.Client.ConnectionFactory SetupConnectionFactory()
        {
            ConnectionFactory factory = new ConnectionFactory()
            {
                HostName = _connectionParams.BrokerHost
             
            };
            if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerUsername)) factory.UserName = _connectionParams.BrokerUsername;
            if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerPassword)) factory.Password = _connectionParams.BrokerPassword;
            if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerVirtualHost)) factory.VirtualHost = _connectionParams.BrokerVirtualHost;
            factory.Port = _connectionParams.Port;
            // With TLS on, the server certificate must match BrokerHost and only TLS 1.2 or 1.3 is
            // offered; because no policy errors are accepted, any certificate error fails the
            // connection.
            if (_connectionParams.IsTLSEnabled)
            {
                factory.Ssl.Enabled = true;
                factory.Ssl.ServerName = _connectionParams.BrokerHost;
                factory.Ssl.Version = SslProtocols.Tls13 | SslProtocols.Tls12;
                factory.Ssl.AcceptablePolicyErrors = SslPolicyErrors.None;
            }

            return factory;
        }
    }
}

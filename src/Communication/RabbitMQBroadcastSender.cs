/*
 * Publishes a test-connection message to a fixed exchange with a fixed routing key. The
 * constructor adds two fixed headers and overwrites ExchangeName and RoutingKey on the settings
 * object it is given. The base class keeps that object by reference, so the caller's instance
 * changes too. Each SendRequest opens its own connection and channel and closes both when the
 * publish returns.
 */
using ConfigManager;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Helper;
using RabbitMQOperator.Interfaces;
using RabbitMQ.Client;
using SharedModels;
using SharedModels.ConfigEntities;
using System;
using System.Text;
using RabbitMQ.Client.Exceptions;

namespace RabbitMQOperator.Communication
{
    //exchange broadcast
    class RabbitMQBroadcastSender : BaseRabbitMQSender
    {
        public RabbitMQBroadcastSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams, logManager)
        {
            _headers.Add(Helper.Constants.HeaderConstants.APIName, "TestConnection");
            _headers.Add(Helper.Constants.HeaderConstants.ResponseType, "org.openiam.idm.srvc.mngsys.dto.ConnectorReplyDto");
            
            _connectionParams.ExchangeName = "CONNECTOR_EXCHANGE";    //this value cannot be configured in omConnectors.conf file and must be set to the value below ALWAYS
            _connectionParams.RoutingKey = "TestConnectorReplyQueue"; //this value cannot be configured in omConnectors.conf file and must be set to the value below ALWAYS
        }


        public override void SendRequest(string message, string requestID = null, string queueName = null, string operation = null, string typeId = null, string correlationId = null)
        {
            // Only null is rejected; an empty message is published as an empty body. A blank
            // BrokerHost fails here, before any connection attempt.
            if (message == null) throw new ArgumentException($"Message cannot be null at {nameof(SendRequest)}");
            if (String.IsNullOrWhiteSpace(_connectionParams.BrokerHost)) throw new ArgumentException($"{nameof(_connectionParams.BrokerHost)} should be set for RMQSender.{nameof(SendRequest)}");

            using (var connection = SetupConnectionFactory().CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var properties = channel.CreateBasicProperties();
                properties.Persistent = true;
                properties.ContentType = "application/json";
                properties.ContentEncoding = "UTF8";
                // The header dictionary itself is attached, so every message carries the headers
                // added in the constructor.
                properties.Headers = _headers;

                // A blank correlation id leaves the property unset instead of sending an empty
                // value.
                if (!string.IsNullOrWhiteSpace(correlationId)) properties.CorrelationId = correlationId;
                channel.BasicPublish(exchange: _connectionParams.ExchangeName, routingKey: _connectionParams.RoutingKey ?? String.Empty, basicProperties: properties, body: Encoding.UTF8.GetBytes(message));
            }
        }
    }
}

/*
 * Publishes reply messages to RabbitMQ, opening a new connection for each call. SendRequest checks
 * its inputs and turns a request type id into the matching response type. It stores that type with
 * the operation in the base class's header dictionary and picks the destination queue. It then
 * opens a connection and channel from the base factory, publishes the UTF-8 body as JSON with
 * those headers, and closes both.
 */
using System;
using System.Text;
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQOperator.Entities;

namespace RabbitMQOperator.Communication
{
    class RabbitMQDataSender : BaseRabbitMQSender
    {        
        public RabbitMQDataSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams, logManager)
        {

        }

        /// <summary>
        /// Same as the two-argument constructor, but also sets whether SendRequest logs the full
        /// message body.
        /// </summary>
        public RabbitMQDataSender(RabbitMQConnectionParams connectionParams, ILogManager logManager, bool logResponse) : this(connectionParams, logManager)
        {
            LogResponse = logResponse;
        }

        #region Helpfull methods

        /// <summary>
        /// Keeps the text before the last occurrence of "Request" and appends "Response".
        /// "UserCreateRequest" has it at index 10, giving "UserCreate" + "Response" =
        /// "UserCreateResponse", and "FooRequestV2" gives "FooResponse". typeId must be non-null
        /// and contain "Request", since LastIndexOf returns -1 otherwise and Substring(0, -1)
        /// throws.
        /// </summary>
        private string GetResponseType(string typeId, string requestId)
        {            
            _logManager?.WriteDBLog(0, $"Invoked GetResponseType. Request type is '{typeId}'", null, requestId);
            var typeIdSuffix = "Request";
            var last = typeId.LastIndexOf(typeIdSuffix);            
            var responseTypeId = typeId.Substring(0, last) + "Response";
            _logManager?.WriteDBLog(0, $"Replaced response suffix (Request->Response) = '{responseTypeId}'", null, requestId);
            return responseTypeId;
        }

        /// <summary>
        /// Overwrites a key already present instead of adding it twice. SendRequest never clears
        /// _headers, so values set by one call remain in the dictionary afterwards.
        /// </summary>
        private void SetHeaderValue(string key, object value)
        {            
            if (_headers.ContainsKey(key))
            {
                _headers[key] = value;
            }
            else
            {
                _headers.Add(key, value);
            }
        }
        #endregion

        public override void SendRequest(string message, string requestId, string destinationQueue = null, string operation = null, string typeId = null, string correlationID =null)
        {            
            var responseTypeId = "";

            #region checks
            if (message == null)
            {
                throw new ArgumentException("Message cannot be null at SendRequest");
            }
            
            // Only a non-blank operation sets the two headers; otherwise responseTypeId stays
            // empty and typeId is never read, so it may be null.
            if (!string.IsNullOrWhiteSpace(operation))
            {
                responseTypeId = GetResponseType(typeId, requestId);
                SetHeaderValue(Helper.Constants.HeaderConstants.APIName, operation);
                SetHeaderValue(Helper.Constants.HeaderConstants.ResponseType, responseTypeId);
            }                       

            var sendQueueName = "";
            // An explicit destination wins; otherwise the configured ReceiveQueueName is used, or
            // an empty routing key if that is null.
            if (!string.IsNullOrWhiteSpace(destinationQueue))
            {
                sendQueueName = destinationQueue;
            }
            else
            {
                sendQueueName = _connectionParams.ReceiveQueueName ?? string.Empty;
            }
            
            if (string.IsNullOrWhiteSpace(_connectionParams.BrokerHost))
            {
                throw new ArgumentException("_connectionParams.BrokerHost should be set for RMQSender.SendRequest");
            }

            #endregion

            using (var connection = SetupConnectionFactory().CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var properties = channel.CreateBasicProperties();
                properties.ContentType = "application/json";
                properties.ContentEncoding = "UTF8";                      
                properties.Headers = _headers;
                if (!string.IsNullOrWhiteSpace(correlationID))
                {
                    properties.CorrelationId = correlationID;
                }
                // The default exchange "" routes by queue name, so the message goes straight to
                // the queue named sendQueueName.
                channel.BasicPublish("", sendQueueName, properties, Encoding.UTF8.GetBytes(message));
                _logManager?.WriteDBLog(LogCmdlet.LogMessageType.MESSAGE, $"Sent to OpenIAM: Operation = '{operation}', TypeId = '{responseTypeId}', queue = '{sendQueueName}'", null, requestId);
                if (LogResponse)
                {
                    _logManager?.WriteDBLog(0, "Sent response: " + message, null, requestId);
                }
                else
                {
                    _logManager?.WriteDBLog(0, $"Loging reponse disabled");
                }
            }
        }               
        
    }
}

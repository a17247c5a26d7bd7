/*
 * Sends the reply for one request. It builds a single, unsplit JSON response with the injected
 * IResponseBuilder and publishes it through the ISender passed to each call. The request id, queue
 * name, type id and correlation id come from the request.
 */
using Newtonsoft.Json;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using SharedModels.OpenIAMEntities;
using System;

namespace RabbitMQOperator.Workers
{
    class ResponseSender : IResponseSender
    {
        private IResponseBuilder _responseBuilder;

        private static Func<IResponseBuilder, IResponseSender> _creator = (r) => new ResponseSender(r);

        public bool LogResponse { get; set; }

        public ResponseSender(IResponseBuilder responseBuilder)
        {
            _responseBuilder = responseBuilder ?? throw new ArgumentNullException(nameof(responseBuilder), $"IResponseBuilder should not be null");
        }

        public void Send(PowerShellExecutionResult executionResult, RequestParams requestParams, string operation, ISender sender)
        {
            string message = _responseBuilder.BuildSingleResponse(executionResult, requestParams);
            // The sender's LogResponse is overwritten with this object's setting before each send.
            sender.LogResponse = LogResponse;
            sender.SendRequest(message, requestParams.RequestId, requestParams.QueueName, operation, requestParams.TypeId, requestParams.CorrelationID);
        }

    }
}

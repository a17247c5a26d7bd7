/*
 * Disposable publisher of message strings, with optional queue, operation, type id and correlation
 * id.
 */
using System;

namespace RabbitMQOperator.Interfaces
{
    public interface ISender : IDisposable
    {
        void SendRequest(string message, string requestId = null, string queueName = null, string operation = null, string typeId = null, string correlationID = null);        
        bool LogResponse { get; set; }
    }
}

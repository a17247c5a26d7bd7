/*
 * Carries one received message to handlers: body, operation, reply address, type id and
 * correlation id. It also holds an optional acknowledger and its parameter, so a handler can
 * settle the delivery without touching the channel.
 */
using System;
using RabbitMQOperator.Interfaces;

namespace RabbitMQOperator.Communication
{
    public class ReceiveMessageArgs : EventArgs
    {
        /// <summary>
        /// _iAckParam is passed back unchanged to _iAck; RabbitMQReceiver supplies the delivery tag
        /// here.
        /// </summary>
        private IAknowledgment _iAck;
        private object _iAckParam;

        public ReceiveMessageArgs(string message, string operation)
        {
            Message = message;
            Operation = operation;           
        }
        
        public ReceiveMessageArgs(string message, string operation, string replyTo) : this(message, operation)
        {
            ReplyToUrl = replyTo;
        }

        public ReceiveMessageArgs(string message, string operation, string replyTo, IAknowledgment iAck, object iAckParam) 
            : this(message, operation, replyTo)
        {            
            _iAck = iAck;
            _iAckParam = iAckParam;            
        }

        public ReceiveMessageArgs(string message, string operation, IAknowledgment iAck, object iAckParam)
            : this(message, operation)
        {
            _iAck = iAck;
            _iAckParam = iAckParam;
        }

        public string Message { get; private set; }
        public string ReplyToUrl { get; private set; }
        public string Operation { get; private set; }
        public string TypeId { get; set; }
        public string CorrelationId { get; set; }

        /// <summary>
        /// Without an acknowledger, as with the two- and three-argument constructors, Ack and NAck
        /// do nothing.
        /// </summary>
        public void Ack()
        {
            _iAck?.Ack(_iAckParam);
        }

        public void NAck()
        {
            _iAck?.NAck(_iAckParam);
        }
    }
}

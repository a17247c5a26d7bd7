/*
 * Contract for a message source that raises received items, errors and info as events, with
 * swappable connection parameters and an open check.
 */
using System;

namespace RabbitMQOperator.Interfaces
{
    public interface IReceiver<T> : IDisposable
    {
        event EventHandler<T> OnRequestReceived;
        event EventHandler<string> OnError;
        event EventHandler<string> OnInfo;
        object GetConnectionParameters();
        void SetConnectionParams(object connectionPatams);
        void Disconnect();
        void Run();
        bool IsOpen { get; }
    }        
}

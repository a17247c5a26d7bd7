using System.Collections.Generic;

namespace SharedModels.ConfigEntities
{
    /// <summary>
    /// One queue pair: the server sends requests to the receive queue and reads replies from the
    /// response queue.
    /// </summary>
    public class RabbitMQQueue
    {
        public string RabbitMQReceiveQueue { get; set; }
        public string RabbitMQResponseQueue { get; set; }
        public string QueueType { get; set; }
        public ushort Concurrency { get; set; }
    }

    public class ConfigCollection<T> : List<T>
    {
    }
}

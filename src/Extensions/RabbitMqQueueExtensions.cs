/*
 * Returns the first configured queue as the main one, or null when the collection is null or
 * empty.
 */
using SharedModels.ConfigEntities;
using System.Linq;

namespace RabbitMQOperator.Extensions
{
    public static class RabbitMqQueueExtensions
    {
        public static RabbitMQQueue GetMainQueue(this ConfigCollection<RabbitMQQueue> queues)
        {
            if (queues == null) return null;
            return queues.FirstOrDefault();
        }
    }
}

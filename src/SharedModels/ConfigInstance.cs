/*
 * A plain settings bag. The builder turns each queue entry into one set of connection params.
 */
using SharedModels.ConfigEntities;

namespace SharedModels
{
    /// <summary>
    /// The connector's settings, as read from omConnectors.conf.
    /// </summary>
    public class ConfigInstance
    {
        public string RabbitMQHost { get; set; }
        public string RabbitMQUsername { get; set; }
        /// <summary>
        /// A value written as "enc:" plus base64 of protected text is decrypted before use.
        /// </summary>
        public string RabbitMQPassword { get; set; }
        public string RabbitMQVhost { get; set; }
        public ushort RabbitMQPort { get; set; }
        public bool IsTLSEnabled { get; set; }
        public ConfigCollection<RabbitMQQueue> RabbitMQQueues { get; set; }
    }
}

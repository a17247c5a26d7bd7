/*
 * Describes one RabbitMQ broker connection and queue: host, credentials, virtual host, queue
 * names, port, TLS, prefetch and queue type. The main constructor validates its input and decrypts
 * any value marked with an 'enc:' prefix using the supplied SymmetricCrypt. It also clamps port
 * and prefetch into range. The copy constructor and DeepCopy produce separate instances, and
 * Equals and GetHashCode compare instances by connection details.
 */
using CryptCmdlet.API;
using SharedModels.ConfigEntities;
using System;
using System.Collections.Generic;

namespace RabbitMQOperator.Entities
{
    public class RabbitMQConnectionParams
    {
        public const bool AreMessagesPresistant = true;
        /// <summary>
        /// Kept so that copies can decrypt values with the same key; the main constructor rejects
        /// null.
        /// </summary>
        SymmetricCrypt _crypt;

        public string BrokerHost { get; set; }
        public string BrokerUsername { get; set; }
        public string BrokerPassword { get; set; }
        public string BrokerVirtualHost { get; set; }
        public string SendQueueName { get; set; }
        public string ReceiveQueueName { get; set; }
        public string ExchangeName { get; set; }
        public string RoutingKey { get; set; }
        public int Port { get; set; }
        public bool Exclusive { get; set; }
        public bool AutoDelete { get; set; }
        public bool IsTLSEnabled { get; set; }
        /// <summary>
        /// Arguments for additional parameters that need to be used during queue declaration
        /// </summary>
        public Dictionary<string, object> Arguments { get; private set; }
        /// <summary>
        /// Defaults to true; no constructor takes or copies it.
        /// </summary>
        public bool Durable { get; set; } = true;
        public ushort PrefetchCount { get; set; } = 1;
        /// <summary>
        /// The main constructor stores it in lower case, so 'Quorum' becomes 'quorum'; it may be
        /// null.
        /// </summary>
        public string QueueType { get; private set; }

        public RabbitMQConnectionParams(string host, string username, string password, string virtualHost, string sendQueueName, string receiveQueueName, ushort port, ushort prefetchCount, bool isTLSEnabled, string queueType, SymmetricCrypt crypt)
        {
            // crypt is checked before Initialize runs, because DecryptIfEncrypted needs it for any
            // 'enc:' value.
            _crypt = crypt ?? throw new ArgumentNullException("crypt cannot be null at SymmetricCrypt");
            Arguments = new Dictionary<string, object>();
            Initialize(host, username, password, virtualHost, sendQueueName, receiveQueueName, port, prefetchCount, isTLSEnabled, queueType);
        }

        private void Initialize(string host, string username, string password, string virtualHost, string sendQueueName, string receiveQueueName, ushort port, ushort prefetchCount, bool isTLSEnabled, string queueType)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException($"host parameter should be set at RabbitMQConnectionParams ctor");
            // Only one of the two queue names needs a value; the other may stay null or blank.
            if (string.IsNullOrWhiteSpace(sendQueueName) && string.IsNullOrWhiteSpace(receiveQueueName)) throw new ArgumentException($"Either sendQueueName or receiveQueueName parameter should be set at RabbitMQConnectionParams ctor");



            BrokerHost = DecryptIfEncrypted(host);
            BrokerUsername = DecryptIfEncrypted(username);
            BrokerPassword = DecryptIfEncrypted(password);
            BrokerVirtualHost = DecryptIfEncrypted(virtualHost);
            SendQueueName = DecryptIfEncrypted(sendQueueName);
            ReceiveQueueName = DecryptIfEncrypted(receiveQueueName);
            IsTLSEnabled = isTLSEnabled;

            // Out-of-range ports fall back to the AMQP default 5672: 0 and 65535 both become 5672,
            // while 5671 is kept.
            if (port > 0 && port < 65535) Port = port;
            else Port = 5672;

            // Prefetch is clamped to 1..16, so 0 becomes 1 and 20 becomes 16.
            if (prefetchCount < 1) PrefetchCount = 1;
            else if (prefetchCount > 16) PrefetchCount = 16;
            else PrefetchCount = prefetchCount;

            QueueType = queueType?.ToLower();
        }

        /// <summary>
        /// Create a copy of this object instance that is as independent as possible in terms of ojects that can be mutuated by reference (such as collections)
        /// </summary>
        /// <returns></returns>
        public RabbitMQConnectionParams DeepCopy()
        {
            // Goes through the main constructor, so port and prefetch are clamped again and the
            // stored values pass through DecryptIfEncrypted again. ExchangeName, RoutingKey,
            // Exclusive, AutoDelete and Durable are not carried over.
            var copy = new RabbitMQConnectionParams(this.BrokerHost, this.BrokerUsername, this.BrokerPassword, this.BrokerVirtualHost, this.SendQueueName, this.ReceiveQueueName, (ushort)this.Port, this.PrefetchCount, IsTLSEnabled, QueueType, _crypt);

            //if some of the parameters above do not set properties then set it bellow and make sure to create a deep copy, for example, for dictionaries:
            if(this.Arguments != null) 
            {
                // A new dictionary is built so that later changes to either instance's Arguments
                // do not show in the other; the values themselves are shared.
                copy.Arguments = new Dictionary<string, object>();
                foreach (var argument in this.Arguments)
                {
                    copy.Arguments.Add(argument.Key, argument.Value);
                }
            }

            return copy;
        }

        private string DecryptIfEncrypted(string value)
        {
            // Null, empty or whitespace values are returned unchanged; the prefix check ignores
            // case, so 'ENC:' also counts.
            if (string.IsNullOrWhiteSpace(value)) return value;
            if (value.StartsWith("enc:", StringComparison.OrdinalIgnoreCase))
            {
                var encryptedValue = value.Substring("enc:".Length);
                // Only the text after the prefix goes to SymmetricCrypt: for 'enc:xyz', just 'xyz'
                // is decrypted.
                return _crypt.DecryptFromString(encryptedValue);
            }
            return value; // not encrypted
        }

        /// <summary>
        /// Copy contructor, please implement your copy code if more members are created in this class !!!
        /// </summary>
        /// <param name="connectionParams"></param>
        public RabbitMQConnectionParams(RabbitMQConnectionParams connectionParams)
        {
            // Unlike the main constructor, this one neither validates nor decrypts; every value,
            // including Port and PrefetchCount, is copied as it stands. ExchangeName, RoutingKey,
            // Exclusive, AutoDelete and Durable are not copied, so Durable goes back to true.
            if (connectionParams == null) throw new System.Exception("Connection params cannot be null at RabbitMQConnectionParams");
            this.BrokerHost = connectionParams.BrokerHost;
            this.BrokerPassword = connectionParams.BrokerPassword;
            this.BrokerUsername = connectionParams.BrokerUsername;
            this.BrokerVirtualHost = connectionParams.BrokerVirtualHost;
            this.ReceiveQueueName = connectionParams.ReceiveQueueName;
            this.SendQueueName = connectionParams.SendQueueName;
            this.Port = connectionParams.Port;
            this.PrefetchCount = connectionParams.PrefetchCount;
            this.IsTLSEnabled = connectionParams.IsTLSEnabled;
            this.QueueType = connectionParams.QueueType;
            // The entries go into a new dictionary, so the two instances do not share it.
            this.Arguments = new Dictionary<string, object>(connectionParams.Arguments);
            this._crypt = connectionParams._crypt;
        }

        /// <summary>
        /// Compares all strings, including the password, without regard to case; null strings
        /// are equal only to null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            var castedObj = obj as RabbitMQConnectionParams;
            if (castedObj == null) return false;
            // ExchangeName, RoutingKey, QueueType, Arguments, Exclusive, AutoDelete and Durable
            // take no part in the comparison, so instances that differ only in those are equal.
            return (string.Equals(this.BrokerHost, castedObj.BrokerHost, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(this.BrokerUsername, castedObj.BrokerUsername, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(this.BrokerPassword, castedObj.BrokerPassword, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(this.BrokerVirtualHost, castedObj.BrokerVirtualHost, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(this.SendQueueName, castedObj.SendQueueName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(this.ReceiveQueueName, castedObj.ReceiveQueueName, StringComparison.InvariantCultureIgnoreCase)
                && this.Port == castedObj.Port
                && this.IsTLSEnabled == castedObj.IsTLSEnabled
                && this.PrefetchCount == castedObj.PrefetchCount);
        }

        public override int GetHashCode()
        {
            // Hashes BrokerHost ignoring case, which agrees with Equals because equal instances
            // have hosts that match ignoring case; the username is hashed only when BrokerHost is
            // null.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(BrokerHost ?? (string.Empty + BrokerUsername));
        }
    }
}

/*
 * Turns a ConfigInstance into one RabbitMQConnectionParams per configured queue. The broker host,
 * credentials, virtual host, port and TLS flag are shared across all of them. SetConfig must be
 * called before Build, since Build reads the stored configuration without a null check. A queue
 * that fails validation or decryption is logged as an error and left out, so the returned array
 * can be shorter than the queue list, or empty.
 */
using ConfigManager;
using CryptCmdlet.API;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Interfaces;
using System;
using System.Collections.Generic;
using RabbitMQOperator.Extensions;
using SharedModels;
using SharedModels.ConfigEntities;

namespace RabbitMQOperator.Entities
{
    class RabbitMQConnectionParamsBuilder : IRabbitMQConnectionParamsBuilder
    {
        SymmetricCrypt _crypt;
        ConfigInstance _configInstance;
        ILogManager _logManager;

        public RabbitMQConnectionParamsBuilder(SymmetricCrypt crypt, ILogManager logManager)
        {
            _crypt = crypt ?? throw new ArgumentNullException("crypt cannot be null at SymmetricCrypt");
            _logManager = logManager ?? throw new ArgumentNullException(nameof(logManager));
        }

		public void SetConfig(ConfigInstance configInstance)
        {
            _configInstance = configInstance;
        }

        public RabbitMQConnectionParams[] Build()
        {
            var rabbitMqQueues = new List<RabbitMQConnectionParams>(_configInstance.RabbitMQQueues.Count);

            // For each queue, its receive queue becomes SendQueueName and its response queue
            // becomes ReceiveQueueName. Concurrency becomes the prefetch count, which the params
            // constructor clamps to 1..16, so 32 becomes 16.
            foreach(var queue in  _configInstance.RabbitMQQueues)
            {
                try
                {
                    var rabbitMqQueue = new RabbitMQConnectionParams(_configInstance.RabbitMQHost,
                                                                     _configInstance.RabbitMQUsername,
                                                                     _configInstance.RabbitMQPassword,
                                                                     _configInstance.RabbitMQVhost,
                                                                     queue.RabbitMQReceiveQueue,
                                                                     queue.RabbitMQResponseQueue,
                                                                     _configInstance.RabbitMQPort,
                                                                     queue.Concurrency,
                                                                     _configInstance.IsTLSEnabled,
                                                                     queue.QueueType, _crypt);

                    rabbitMqQueues.Add(rabbitMqQueue);
                    // The success log lists the host, queue names and queue type but leaves out
                    // the username and password.
                    _logManager.WriteDBLog(LogCmdlet.LogMessageType.MESSAGE, $"RabbitMQConnectionParamsBuilder - found connection: " + 
                                                               $"RabbitMQHost='{_configInstance.RabbitMQHost}' ; " +
                                                               $"RabbitMQReceiveQueue='{queue.RabbitMQReceiveQueue}' ; " +
                                                               $"RabbitMQResponseQueue='{queue.RabbitMQResponseQueue}' ; " +
                                                               $"QueueType='{queue.QueueType}'");
                }
                catch(Exception ex)
                {
                    // Catching here keeps one bad queue entry from stopping the rest from being
                    // built.
                    _logManager.WriteToAllLogs(LogCmdlet.LogMessageType.ERROR, $"RabbitMq config exception: {ex}");
                }

            }

            return rabbitMqQueues.ToArray();
        }
    }
}

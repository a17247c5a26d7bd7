/*
 * Checks RabbitMQConnectionParams and its builder: decrypting an "enc:" password, falling back on
 * port and prefetch, copying into broadcast params, equality, and building from a settings object.
 * The extern alias must come before the using directives, and it lets the test name the
 * ProtectedData type from the assembly referenced under that alias.
 */
extern alias Module;

using System;
using System.IO;
using System.Linq;
using System.Text;
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using LogCmdlet.API;
using RabbitMQOperator.Entities;
using SharedModels;
using SharedModels.ConfigEntities;
using Xunit;

namespace RabbitMQOperator.Tests
{
    public class ConnectionParamsTests
    {
        static readonly SymmetricCrypt Crypt = new SymmetricCrypt(new DPAPIWorker());

        [Fact]
        public void EncryptedSettingIsDecrypted()
        {
            // The secret is protected with the same ProtectedData that DPAPIWorker unprotects,
            // then base64-encoded and given the "enc:" prefix. default here is CurrentUser, the
            // first member of the enum.
            var password = "enc:" + Convert.ToBase64String(Module::System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret"), null, default));

            var connectionParams = new RabbitMQConnectionParams("localhost", "guest", password, "/", "in", "out", 5672, 1, false, null, Crypt);

            // The password must come back as plain text, while the username, which has no prefix,
            // passes through unchanged.
            Assert.Equal("s3cret", connectionParams.BrokerPassword);
            Assert.Equal("guest", connectionParams.BrokerUsername);
        }

        /// <summary>
        /// Worked cases: port 0 with prefetch 0 gives 5672 and 1; port 65535 with prefetch 40 gives
        /// 5672 and 16; port 5673 with prefetch 5 is kept as given.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 5672, 1)]
        [InlineData(65535, 40, 5672, 16)]
        [InlineData(5673, 5, 5673, 5)]
        public void PortAndPrefetchFallBack(ushort port, ushort prefetch, int expectedPort, ushort expectedPrefetch)
        {
            var connectionParams = new RabbitMQConnectionParams("localhost", null, null, null, "in", null, port, prefetch, false, null, Crypt);

            Assert.Equal(expectedPort, connectionParams.Port);
            Assert.Equal(expectedPrefetch, connectionParams.PrefetchCount);
        }

        [Fact]
        public void CopiedParamsKeepQueueTypeAndCanBeCopiedAgain()
        {
            var copied = new RabbitMQBroadcastConnectionParams(new RabbitMQConnectionParams("localhost", null, null, null, "in", null, 0, 1, false, "quorum", Crypt));

            // Copying a params object into broadcast params and then deep-copying it must keep the
            // lowercase queue type and leave Arguments empty.
            var copy = copied.DeepCopy();

            Assert.Equal("quorum", copy.QueueType);
            Assert.Empty(copy.Arguments);
        }

        [Fact]
        public void EqualsComparesParamsWithoutAResponseQueue()
        {
            var withoutResponseQueue = new RabbitMQConnectionParams("localhost", "guest", "guest", "/", "in", null, 0, 1, false, null, Crypt);

            // A params object with no response queue must equal its own copy, and must not equal
            // one that differs only by having the response queue "out".
            Assert.True(withoutResponseQueue.Equals(withoutResponseQueue.DeepCopy()));
            Assert.False(withoutResponseQueue.Equals(new RabbitMQConnectionParams("localhost", "guest", "guest", "/", "in", "out", 0, 1, false, null, Crypt)));
        }

        [Fact]
        public void BuilderMakesOneConnectionPerQueueAndSkipsQueueWithoutNames()
        {
            // The log goes to a temp file so the test can read what the builder logged about the
            // skipped entry.
            var logPath = Path.GetTempFileName();
            var builder = new RabbitMQConnectionParamsBuilder(Crypt, new LogManager(logPath));
            builder.SetConfig(new ConfigInstance
            {
                RabbitMQHost = "localhost",
                RabbitMQQueues = new ConfigCollection<RabbitMQQueue>
                {
                    new RabbitMQQueue { RabbitMQReceiveQueue = "a", RabbitMQResponseQueue = "a.reply", Concurrency = 4 },
                    new RabbitMQQueue(),
                    new RabbitMQQueue { RabbitMQReceiveQueue = "b", QueueType = "Quorum" }
                }
            });

            var built = builder.Build();

            // Of the three entries, the nameless second one is dropped. The configured receive
            // queue becomes SendQueueName and the response queue becomes ReceiveQueueName.
            Assert.Equal(new[] { "a", "b" }, built.Select(p => p.SendQueueName));
            Assert.Equal("a.reply", built[0].ReceiveQueueName);
            Assert.Equal(4, built[0].PrefetchCount);
            // Concurrency 4 becomes a PrefetchCount of 4, and the QueueType "Quorum" is stored as
            // "quorum".
            Assert.Equal("quorum", built[1].QueueType);
            Assert.Contains("RabbitMq config exception", File.ReadAllText(logPath));
        }
    }
}

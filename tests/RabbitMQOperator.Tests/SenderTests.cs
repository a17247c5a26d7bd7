/*
 * Sends two bodies through RabbitMQDataSender to a local broker and reads each destination queue
 * back. One call names the queue, operation, type and correlation id; the other passes only a body
 * and a request id.
 */
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using LogCmdlet;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Entities;
using Xunit;

namespace RabbitMQOperator.Tests
{
    public class SenderTests
    {
        [Fact]
        public void DataSenderSetsResponseHeadersAndPicksTheQueue()
        {
            Broker.Declare("test.sender.given");
            Broker.Declare("test.sender.configured");
            var connectionParams = new RabbitMQConnectionParams("localhost", "guest", "guest", "/", "test.sender.in", "test.sender.configured", 5672, 1, false, null, new SymmetricCrypt(new DPAPIWorker()));

            using (var sender = new RabbitMQDataSender(connectionParams, LogHelper.LogManager))
            {
                // The request type id, ending in Request, must arrive as a __TypeId__ header
                // ending in Response, with API_NAME set to the given operation.
                sender.SendRequest("{\"a\":1}", "r1", "test.sender.given", "SEARCH", "org.x.UserSearchRequest", "c1");
                // No queue is given, so this body must land on the configured response queue,
                // test.sender.configured.
                sender.SendRequest("{\"a\":2}", "r2");
            }

            var given = Broker.Get("test.sender.given").Value;
            Assert.Equal("{\"a\":1}", given.Body);
            Assert.Equal("SEARCH", Broker.Header(given.Properties, "API_NAME"));
            Assert.Equal("org.x.UserSearchResponse", Broker.Header(given.Properties, "__TypeId__"));
            Assert.Equal("c1", given.Properties.CorrelationId);
            Assert.Equal("{\"a\":2}", Broker.Get("test.sender.configured").Value.Body);
        }
    }
}

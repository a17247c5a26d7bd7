/*
 * Plays the server's side of a broker on localhost for the tests. All calls share one connection
 * opened when the class is first used, and each call opens and disposes its own channel. Declare
 * creates a durable queue and purges it, so messages left by earlier runs cannot be counted.
 */
using System.Diagnostics;
using System.Text;
using RabbitMQ.Client;

namespace RabbitMQOperator.Tests
{
    /// <summary>
    /// The server's side of the broker on localhost: declares queues and reads replies.
    /// </summary>
    static class Broker
    {
        static readonly IConnection Connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();

        public static IModel Channel() => Connection.CreateModel();

        public static void Declare(string queue)
        {
            using var channel = Channel();
            channel.QueueDeclare(queue, true, false, false);
            channel.QueuePurge(queue);
        }

        public static void Delete(string queue)
        {
            using var channel = Channel();
            channel.QueueDelete(queue);
        }

        public static (IBasicProperties Properties, string Body)? Get(string queue)
        {
            using var channel = Channel();
            // With autoAck true the message is removed as it is read, so a second Get sees the
            // next message, or null once the queue is empty.
            var result = channel.BasicGet(queue, true);
            return result == null ? null : (result.BasicProperties, Encoding.UTF8.GetString(result.Body.ToArray()));
        }

        /// <summary>Runs rabbitmqctl, as the broker's operator would.</summary>
        public static void Ctl(params string[] arguments) => Process.Start("rabbitmqctl", arguments).WaitForExit();

        /// <summary>
        /// Header values arrive as byte arrays and are decoded as UTF-8 before they are compared.
        /// </summary>
        public static string Header(IBasicProperties properties, string key) => Encoding.UTF8.GetString((byte[])properties.Headers[key]);
    }
}

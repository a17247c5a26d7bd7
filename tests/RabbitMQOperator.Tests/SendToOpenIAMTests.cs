/*
 * Imports the module assembly into a PowerShell session and runs Send-ToOpenIAM with a request and
 * two users. The tests then read what reached the first configured response queue on the local
 * broker.
 */
using System.IO;
using System.Linq;
using System.Management.Automation;
using LogCmdlet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RabbitMQOperator.Tests
{
    public class SendToOpenIAMTests
    {
        static readonly string Module = typeof(LogHelper).Assembly.Location;

        static PowerShell Run()
        {
            var powerShell = PowerShell.Create();
            // Doubled braces print literal braces in the interpolated string, and doubled quotes
            // print one quote in the verbatim string. This yields valid request JSON and a user
            // list.
            powerShell.AddScript($@"Import-Module '{Module}'
$request = '{{""RequestId"":""r1"",""TypeId"":""org.x.UserSearchRequest"",""IdentityValue"":""jdoe"",""CorrelationID"":""c1""}}'
Send-ToOpenIAM -RequestParamsJson $request -UserResult '[{{""login"":""jdoe""}},{{""login"":""asmith""}}]' -Operation SEARCH");
            powerShell.Invoke();
            return powerShell;
        }

        [Fact]
        public void ScriptSendsTheReplyToTheResponseQueue()
        {
            // The queue is taken from the same settings file that the command reads, and it is
            // declared and purged before the run.
            var queue = LogHelper.Config.RabbitMQQueues[0].RabbitMQResponseQueue;
            Broker.Declare(queue);

            using (var powerShell = Run())
            {
                Assert.False(powerShell.HadErrors, string.Join("; ", powerShell.Streams.Error));
            }

            var reply = Broker.Get(queue).Value;
            // The second Get must be null, so the two users went out in exactly one reply.
            Assert.Null(Broker.Get(queue));
            Assert.Equal("SEARCH", Broker.Header(reply.Properties, "API_NAME"));
            // The request's type id, ending in Request, comes back with Response in its place.
            Assert.Equal("org.x.UserSearchResponse", Broker.Header(reply.Properties, "__TypeId__"));
            Assert.Equal("c1", reply.Properties.CorrelationId);
            var body = JObject.Parse(reply.Body);
            Assert.Equal("SUCCESS", (string)body["status"]);
            Assert.Equal("jdoe", (string)body["identity"]);
            Assert.Equal(new[] { "jdoe", "asmith" }, body["userList"].Select(u => (string)u["login"]));
        }

        [Fact]
        public void BlankHostGivesAnErrorAndSendsNothing()
        {
            var settingsPath = Path.Combine(Path.GetDirectoryName(Module), "omConnectors.conf");
            var settings = File.ReadAllText(settingsPath);
            var queue = LogHelper.Config.RabbitMQQueues[0].RabbitMQResponseQueue;
            Broker.Declare(queue);
            try
            {
                // The host is blanked in the settings file itself. Configurator reads the file on
                // every access, so the command sees the change, and the finally block restores the
                // file for the tests that follow.
                File.WriteAllText(settingsPath, settings.Replace("\"localhost\"", "\"\""));
                using (var powerShell = Run())
                {
                    Assert.True(powerShell.HadErrors);
                }
            }
            finally
            {
                File.WriteAllText(settingsPath, settings);
            }
            // With the host blank, the command must report an error and put nothing on the queue.
            Assert.Null(Broker.Get(queue));
        }
    }
}

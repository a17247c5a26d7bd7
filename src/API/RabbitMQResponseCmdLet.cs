/*
 * PowerShell cmdlet that sends a reply over RabbitMQ for a request described in JSON.
 * ProcessRecord deserializes RequestParamsJson and wraps the optional user and group JSON arrays
 * in a PowerShellExecutionResult. It then builds connection parameters from LogHelper.Config
 * through GetRabbitMQConfig and opens a RabbitMQDataSender on the first set. A ResponseSender
 * constructed with a ResponseBuilder sends the result through that sender, which is disposed when
 * the call returns.
 */
using System;
using System.Linq;
using System.Management.Automation;
using CryptCmdlet.Workers;
using LogCmdlet;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedModels;
using SharedModels.Entities;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Workers;


namespace RabbitMQOperator.API
{
    [Cmdlet(VerbsCommunications.Send, "ToOpenIAM")]
    public class RabbitMQResponseCmdLet : Cmdlet
    {
        /// <summary>
        /// Optional JSON array text; null leaves UsersResponse null, and text that is not a JSON
        /// array makes JArray.Parse throw. GroupResult follows the same rule for GroupsResponse.
        /// </summary>
        [Parameter]
        public string UserResult
        {
            get;
            set;
        }

        [Parameter]
        public string GroupResult
        {
            get;
            set;
        }

        [Parameter(Mandatory = true)]
        public string RequestParamsJson
        {
            get;
            set;
        }

        [Parameter(Mandatory = true)]
        public string Operation
        {
            get;
            set;
        }

        /// <summary>
        /// Sends one reply for the request through the main queue's connection.
        /// </summary>
        protected override void ProcessRecord()
        {
            var log = LogHelper.LogManager;
            // Malformed JSON throws here, before any broker connection is opened.
            var requestParams = JsonConvert.DeserializeObject<RequestParams>(RequestParamsJson);
            var result = new PowerShellExecutionResult
            {
                UsersResponse = UserResult == null ? null : JArray.Parse(UserResult),
                GroupsResponse = GroupResult == null ? null : JArray.Parse(GroupResult)
            };

            // Only the first parameter set is used; if Build returns an empty array,
            // FirstOrDefault hands null to the sender.
            using (var sender = new RabbitMQDataSender(GetRabbitMQConfig(LogHelper.Config, log).FirstOrDefault(), log))
            {
                new ResponseSender(new ResponseBuilder(log)).Send(result, requestParams, Operation, sender);
            }
        }

        /// <summary>
        /// Builds the RabbitMQ connection parameters from the given config
        /// </summary>
        private RabbitMQConnectionParams[] GetRabbitMQConfig(ConfigInstance config, ILogManager log)
        {                        
            //Parameter validation
            if (config == null)
            {
                throw new Exception("LogHelper.Config is NULL");
            }

            // The builder gets a symmetric crypt backed by DPAPIWorker, so it can decrypt settings
            // stored with the "enc:" prefix, such as credentials.
            var connectionParamsBuilder = new RabbitMQConnectionParamsBuilder(new CryptCmdlet.API.SymmetricCrypt(new DPAPIWorker()), log);

            // The config is handed over with SetConfig before Build is called.
            connectionParamsBuilder.SetConfig(config);

            return connectionParamsBuilder.Build();
        }
    }
}

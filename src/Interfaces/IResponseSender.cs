/*
 * Sends an execution result as the reply to a request through a caller-supplied sender.
 */
using SharedModels;
using SharedModels.Entities;

namespace RabbitMQOperator.Interfaces
{
    public interface IResponseSender
    {
        void Send(PowerShellExecutionResult executionResult, RequestParams requestParams, string operation, ISender sender);

        bool LogResponse { get; set; }

    }
}

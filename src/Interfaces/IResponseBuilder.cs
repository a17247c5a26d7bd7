using System.Collections.ObjectModel;
using SharedModels;
using SharedModels.Entities;

namespace RabbitMQOperator.Interfaces
{
    /// <summary>
    /// BuildResponse can split one result into several messages, while BuildSingleResponse always
    /// yields one.
    /// </summary>
    public interface IResponseBuilder
    {
        /// <summary>
        /// Builds the full set of responses for the given execution result.
        /// </summary>
        ReadOnlyCollection<string> BuildResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams);

        /// <summary>
        /// Builds a single response for the given execution result.
        /// </summary>
        string BuildSingleResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams);
    }


}

using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SharedModels.OpenIAMEntities;

namespace SharedModels.Entities
{
    /// <summary>
    /// The request as the server sent it; TypeId, CorrelationID and QueueName come from the
    /// message properties.
    /// </summary>
    public class RequestParams
    {
        public string RequestId { get; set; }
        public string TypeId { get; set; }
        public string CorrelationID { get; set; }
        public string QueueName { get; set; }
        public string IdentityValue { get; set; }
        public string ObjType { get; set; }
        public string ManagedSystemId { get; set; }
        public string ApplicationID { get; set; }
        public string ParentAuditLogId { get; set; }
        public string ProvisionRequestId { get; set; }
        public string RequestCreatedForSyncId { get; set; }
    }

    /// <summary>
    /// What a connector script produced for one request.
    /// </summary>
    public class PowerShellExecutionResult
    {
        public JArray UsersResponse { get; set; }
        public JArray GroupsResponse { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public List<string> WarningMessages { get; set; } = new List<string>();
        public PowershellLoginOperationResponse PasswordResponse { get; set; }

        public PowerShellExecutionResult Copy()
        {
            return (PowerShellExecutionResult)MemberwiseClone();
        }
    }
}

/*
 * Holds the reply body the connector serializes and the login data a script returns. Both enums
 * serialize as their names, so in the JSON status reads "SUCCESS" or "FAIL" and errorCode reads
 * "DETAILED_ERROR_UNEXPECTED", as the response builder tests check.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SharedModels.OpenIAMEntities
{
    /// <summary>
    /// The reply body that the server reads; field names are the server's own.
    /// </summary>
    public class PowershellDataResponse
    {
        /// <summary>
        /// status, success and failure move together: the failed reply in the tests has status
        /// FAIL, success false and failure true.
        /// </summary>
        public PowershellResponseStatus status;
        public PowershellResponseErrorCode? errorCode;
        public string errorText;
        public bool success;
        public bool failure;
        public string identity;
        public string objectType;
        public string managedSystemId;
        public string applicationId;
        public string parentAuditLogId;
        public string provisionRequestId;
        public string requestCreatedForSyncId;
        /// <summary>
        /// userList and groupList each hold one batch. A longer list is split over several replies,
        /// and a reply built from error messages leaves userList null.
        /// </summary>
        public JArray userList;
        public JArray groupList;
        public DateTime? passwordExpirationDate;
        public int? daysToExpiration;
        public bool? passwordChangeNeeded;
        public bool? accountEnabled;
        public bool? accountFound;
        public bool? communicationException;
    }

    /// <summary>
    /// Login data that a script returns; THROW_FAIL turns the reply into a failure.
    /// </summary>
    public class PowershellLoginOperationResponse
    {
        public DateTime? passwordExpirationDate;
        public int? daysToExpiration;
        public bool? passwordChangeNeeded;
        public bool? accountEnabled;
        public bool? accountFound;
        public bool? communicationException;
        /// <summary>
        /// The reply body has no THROW_FAIL field, so this flag only switches the status to FAIL,
        /// while the other login fields are still copied.
        /// </summary>
        public bool THROW_FAIL;
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PowershellResponseStatus
    {
        SUCCESS,
        FAIL
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PowershellResponseErrorCode
    {
        DETAILED_ERROR_UNEXPECTED
    }
}

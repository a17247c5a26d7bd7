/*
 * Turns a PowerShell execution result into JSON response strings for a request. A ResponseDirector
 * decides success or failure and drives a PowershellDataResponseBuilder. The builder fills a fresh
 * PowershellDataResponse with request identity fields, status, lists, messages and login data.
 * BuildResponse uses a ResponseSplitter subclass to split a result whose user or group list
 * exceeds the batch size into several responses, while BuildSingleResponse always yields one.
 * Every response is serialized with Newtonsoft.Json.
 */
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using SharedModels.OpenIAMEntities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace RabbitMQOperator.Workers
{
    class ResponseBuilder : IResponseBuilder
    {
        ILogManager _logManager;
        /// <summary>
        /// Largest number of list entries per response; at least 1.
        /// </summary>
        uint _batchSize;


        public ResponseBuilder(ILogManager logManager, uint batchSize)
        {
            // There is no null check here: the log manager is used only through ?. calls, so null
            // just suppresses the login messages.
            _logManager = logManager;
            //ensure that batchSize is no less than 1
            _batchSize = batchSize > 0 ? batchSize : 1;
        }

        /// <summary>
        /// The default batch size is 1000 entries per response.
        /// </summary>
        public ResponseBuilder(ILogManager logManager) : this(logManager, 1000)
        {

        }

        /// <summary>
        /// Cuts one list of the execution result into batches and builds a full response for each.
        /// Subclasses choose which list is cut and how a batch is put back into a copy of the
        /// result.
        /// </summary>
        abstract class ResponseSplitter
        {
            int _batchSize;
            RequestParams _requestParams;
            PowershellDataResponseBuilder _responseBuilder;

            public ResponseSplitter(RequestParams requestParams, int batchSize, PowershellDataResponseBuilder responseBuilder)
            {
                _batchSize = batchSize;
                _requestParams = requestParams;
                _responseBuilder = responseBuilder;
            }

            protected abstract JArray GetArray();

            protected abstract PowerShellExecutionResult GetExecutionResult(JArray array);

            public IEnumerable<PowershellDataResponse> Split()
            {
                List<PowershellDataResponse> responses = new List<PowershellDataResponse>();

                JToken[] array = null;

                // A null list is treated as empty, which yields no responses at all.
                var totalArray = GetArray() ?? new JArray();

                // With a batch size of 1000 and 2500 entries, the batches starting at 0 and 1000
                // take 1000 entries each and the one at 2000 takes the remaining 500, giving three
                // responses.
                for (var startFrom = 0; startFrom < totalArray.Count; startFrom += _batchSize)
                {
                    if (totalArray.Count - startFrom >= _batchSize) array = new JToken[_batchSize];
                    else array = new JToken[totalArray.Count - startFrom];

                    for (int i = 0; i < array.Length; i++)
                    {
                        array[i] = totalArray[startFrom + i];
                    }

                    var newArray = new JArray(array);

                    // Each batch goes through the same success or failure logic as a single
                    // response, so error text, warning text and login data repeat in every batch.
                    ResponseDirector newDirector = new ResponseDirector(GetExecutionResult(newArray), _requestParams);
                    newDirector.CreateResponse(_responseBuilder);

                    // The shared builder makes a new response object on every CreateReponse, so
                    // the result must be taken here, before the next batch replaces it.
                    responses.Add(_responseBuilder.GetResult());
                }


                return responses;
            }

        }

        class UserResponseSplitter : ResponseSplitter
        {

            PowerShellExecutionResult _powerShellExecutionResult;

            public UserResponseSplitter(PowerShellExecutionResult powerShellExecutionResult, RequestParams requestParams, int batchSize, PowershellDataResponseBuilder responseBuilder) : base(requestParams, batchSize, responseBuilder)
            {
                _powerShellExecutionResult = powerShellExecutionResult;
            }

            protected override JArray GetArray()
            {
                return _powerShellExecutionResult.UsersResponse;
            }

            protected override PowerShellExecutionResult GetExecutionResult(JArray array)
            {
                // Only UsersResponse is replaced on the copy; every other field keeps what Copy
                // returns.
                var copy = _powerShellExecutionResult.Copy();
                copy.UsersResponse = array;

                return copy;
            }
        }

        class GroupResponseSplitter : ResponseSplitter
        {
            PowerShellExecutionResult _powerShellExecutionResult;

            public GroupResponseSplitter(PowerShellExecutionResult powerShellExecutionResult, RequestParams requestParams, int batchSize, PowershellDataResponseBuilder responseBuilder) : base(requestParams, batchSize, responseBuilder)
            {
                _powerShellExecutionResult = powerShellExecutionResult;
            }

            protected override JArray GetArray()
            {
                return _powerShellExecutionResult.GroupsResponse;
            }
            protected override PowerShellExecutionResult GetExecutionResult(JArray array)
            {
                var copy = _powerShellExecutionResult.Copy();
                // Mirrors the user splitter: only GroupsResponse is replaced and the rest keeps
                // what Copy returns.
                copy.GroupsResponse = array;

                return copy;
            }
        }

        /// <summary>
        /// Decides from the execution result whether to build a failure or a success response, and
        /// calls the builder steps in the order they need.
        /// </summary>
        class ResponseDirector
        {
            private PowerShellExecutionResult _executionResultData;
            private RequestParams _requestParams;

            public ResponseDirector(PowerShellExecutionResult executionResultData, RequestParams requestParams)
            {
                _executionResultData = executionResultData;
                _requestParams = requestParams;
            }

            private bool IsResponseSuccessful(PowerShellExecutionResult executionResultData)
            {
                // Any error message means failure, even when lists or warnings are also present;
                // null or empty ErrorMessages means success.
                if (executionResultData.ErrorMessages != null && executionResultData.ErrorMessages.Count > 0) return false;
                return true;
            }

            private string GetMessageStringFromList(IEnumerable<string> listOfMessages)
            {
                // Blank entries are skipped and each kept entry ends with a line break, so ['a', '
                // ', 'b'] gives 'a' and 'b' on two lines. Null or empty input gives an empty
                // string.
                if (listOfMessages == null || listOfMessages.Count() == 0) return string.Empty;
                StringBuilder stringBuilder = new StringBuilder();

                foreach (var message in listOfMessages)
                {
                    if (!string.IsNullOrWhiteSpace(message)) stringBuilder.AppendLine(message);
                }

                return stringBuilder.ToString();
            }

            public void CreateResponse(PowershellDataResponseBuilder responseBuilder)
            {
                // This must run first, because it creates the response object that every later
                // setter writes to.
                responseBuilder.CreateReponse(_requestParams);
                // On failure only the joined error messages are set; lists and login data are left
                // out.
                if (!IsResponseSuccessful(_executionResultData)) responseBuilder.SetResponseFailStatus(GetMessageStringFromList(_executionResultData.ErrorMessages));
                else
                {
                    responseBuilder.SetSuccess();
                    responseBuilder.SetSearchResult(_executionResultData);
                    // Warnings also go into errorText, so a successful response can carry text
                    // there.
                    responseBuilder.SetWarningResult(GetMessageStringFromList(_executionResultData.WarningMessages));
                    var loginResponse = _executionResultData.PasswordResponse;
                    // Login data is applied last so that a THROW_FAIL flag can turn the success
                    // set above into a failure.
                    if (loginResponse != null) responseBuilder.SetLoginValidationResult(loginResponse);
                }
            }
        }





        /// <summary>
        /// Builds one PowershellDataResponse at a time: CreateReponse starts a new one and
        /// GetResult returns the latest. The setters throw a NullReferenceException until
        /// CreateReponse has run.
        /// </summary>
        class PowershellDataResponseBuilder
        {
            PowershellDataResponse _powershellDataResponse;
            ILogManager _logManager;

            public PowershellDataResponseBuilder(ILogManager logManager)
            {
                _logManager = logManager;
            }

            public PowershellDataResponse GetResult()
            {
                return _powershellDataResponse;
            }

            public void SetWarningResult(string message)
            {
                _powershellDataResponse.errorText = message;
            }
            public void SetSearchResult(PowerShellExecutionResult executionResultData)
            {
                _powershellDataResponse.userList = executionResultData.UsersResponse;
                _powershellDataResponse.groupList = executionResultData.GroupsResponse;
            }
            public void SetSuccess()
            {
                _powershellDataResponse.status = PowershellResponseStatus.SUCCESS;
                _powershellDataResponse.success = true;
            }

            /// <summary>
            /// Sets the failure flags first, then the message; the overload without a message
            /// leaves errorText unchanged.
            /// </summary>
            public void SetResponseFailStatus(string message)
            {
                SetResponseFailStatus();
                _powershellDataResponse.errorText = message;
            }

            public void SetResponseFailStatus()
            {
                _powershellDataResponse.status = PowershellResponseStatus.FAIL;
                // Every failure gets the same DETAILED_ERROR_UNEXPECTED code, with success false
                // and failure true.
                _powershellDataResponse.errorCode = PowershellResponseErrorCode.DETAILED_ERROR_UNEXPECTED;
                _powershellDataResponse.success = false;
                _powershellDataResponse.failure = true;
            }

            public void CreateReponse(RequestParams requestParams)
            {
                // Only the identity fields are copied from the request; status and flags keep the
                // PowershellDataResponse defaults until a setter runs.
                _powershellDataResponse = new PowershellDataResponse();
                _powershellDataResponse.identity = requestParams.IdentityValue;
                _powershellDataResponse.objectType = requestParams.ObjType;
                _powershellDataResponse.managedSystemId = requestParams.ManagedSystemId;
                _powershellDataResponse.applicationId = requestParams.ApplicationID;
                _powershellDataResponse.parentAuditLogId = requestParams.ParentAuditLogId;
                _powershellDataResponse.provisionRequestId = requestParams.ProvisionRequestId;
                _powershellDataResponse.requestCreatedForSyncId = requestParams.RequestCreatedForSyncId;
            }

            public void SetLoginValidationResult(PowershellLoginOperationResponse loginResponse)
            {
                _logManager?.WriteDBLog(LogCmdlet.LogMessageType.MESSAGE, $"LOGIN response was successfully deserialized to 'PowershellLoginOperationResponse'");
                _powershellDataResponse.passwordExpirationDate = loginResponse.passwordExpirationDate;
                _powershellDataResponse.daysToExpiration = loginResponse.daysToExpiration;
                _powershellDataResponse.passwordChangeNeeded = loginResponse.passwordChangeNeeded;
                _powershellDataResponse.accountEnabled = loginResponse.accountEnabled;
                _powershellDataResponse.accountFound = loginResponse.accountFound;
                _powershellDataResponse.communicationException = loginResponse.communicationException;
                _logManager?.WriteDBLog(LogCmdlet.LogMessageType.MESSAGE, $"LOGIN response parameters are set to values that were specified by connector.");
                // THROW_FAIL keeps the login fields already copied and any warning text, but
                // switches the status and flags to failure.
                if (loginResponse.THROW_FAIL)
                {
                    _logManager?.WriteDBLog(LogCmdlet.LogMessageType.MESSAGE, $"Connector indicated THROW_FAIL - so switching response status to FAIL for sending to OpenIAM.");
                    SetResponseFailStatus();
                }
            }
        }

        public ReadOnlyCollection<string> BuildResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams)
        {
            // The uint batch size is cast once so that it can be compared with JArray counts.
            int batchSize = (int)_batchSize;

            IEnumerable<PowershellDataResponse> powershellDataResponses;
            PowershellDataResponseBuilder responseBuilder = new PowershellDataResponseBuilder(_logManager);


            // Only one list is split, and users are checked first: when both lists exceed the
            // batch size, the group list stays whole. A list exactly at the batch size still gives
            // a single response.
            if (executionResultData?.UsersResponse?.Count > batchSize)
            {
                ResponseBuilder.UserResponseSplitter splitter = new ResponseBuilder.UserResponseSplitter(executionResultData, requestParams, batchSize, responseBuilder);

                powershellDataResponses = splitter.Split();
            }
            else if (executionResultData?.GroupsResponse?.Count > batchSize)
            {
                ResponseBuilder.GroupResponseSplitter splitter = new ResponseBuilder.GroupResponseSplitter(executionResultData, requestParams, batchSize, responseBuilder);

                powershellDataResponses = splitter.Split();
            }
            else
            {
                ResponseBuilder.ResponseDirector director = new ResponseBuilder.ResponseDirector(executionResultData, requestParams);

                director.CreateResponse(responseBuilder);

                PowershellDataResponse powershellDataResponse = responseBuilder.GetResult();

                powershellDataResponses = new PowershellDataResponse[] { powershellDataResponse };
            }


            // One JSON string per response, in batch order.
            return powershellDataResponses.Select(s => Newtonsoft.Json.JsonConvert.SerializeObject(s)).ToList().AsReadOnly();
        }

        public string BuildSingleResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams)
        {
            // This path never splits, so one JSON string holds the whole result whatever the list
            // sizes.
            PowershellDataResponseBuilder responseBuilder = new PowershellDataResponseBuilder(_logManager);
            ResponseDirector responseDirector = new ResponseDirector(executionResultData, requestParams);
            responseDirector.CreateResponse(responseBuilder);

            return Newtonsoft.Json.JsonConvert.SerializeObject(responseBuilder.GetResult());
        }

    }
}

/*
 * Checks the JSON strings from ResponseBuilder by parsing each one into a JObject. The tests cover
 * splitting user and group lists into batches, the FAIL reply built from error messages, and
 * THROW_FAIL on login data. No log manager is passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Workers;
using SharedModels.Entities;
using SharedModels.OpenIAMEntities;
using Xunit;

namespace RabbitMQOperator.Tests
{
    public class ResponseBuilderTests
    {
        static readonly RequestParams Request = new RequestParams { IdentityValue = "jdoe", ManagedSystemId = "ms1" };

        static JArray Items(int count) => new JArray(Enumerable.Range(0, count).Select(i => new JObject { ["id"] = i }));

        /// <summary>
        /// The builder is given a batch size of 2, which the batching cases below depend on.
        /// </summary>
        static List<JObject> Build(PowerShellExecutionResult result) => new ResponseBuilder(null, 2).BuildResponse(result, Request).Select(JObject.Parse).ToList();

        [Fact]
        public void ListsOverTheBatchSizeSplitIntoBatches()
        {
            // Five users with a batch of 2 give replies of 2, 2 and 1 users, in their original
            // order. The single group is repeated in every reply, along with the status and
            // identity.
            var users = Build(new PowerShellExecutionResult { UsersResponse = Items(5), GroupsResponse = Items(1) });
            Assert.Equal(new[] { 2, 2, 1 }, users.Select(r => r["userList"].Count()));
            Assert.Equal(Enumerable.Range(0, 5), users.SelectMany(r => r["userList"]).Select(u => (int)u["id"]));
            Assert.All(users, r => Assert.Single(r["groupList"]));
            Assert.All(users, r => Assert.Equal("SUCCESS", (string)r["status"]));
            Assert.All(users, r => Assert.Equal("jdoe", (string)r["identity"]));

            // Three groups alone give replies of 2 and 1. Exactly two users fit in a single reply.
            var groups = Build(new PowerShellExecutionResult { GroupsResponse = Items(3) });
            Assert.Equal(new[] { 2, 1 }, groups.Select(r => r["groupList"].Count()));

            Assert.Single(Build(new PowerShellExecutionResult { UsersResponse = Items(2) }));
        }

        [Fact]
        public void ErrorMessagesMakeAFailResponse()
        {
            // The blank " " entry is skipped: the expected errorText is "bad" and "worse", each
            // followed by a newline, and the one user is dropped from the reply.
            var result = new PowerShellExecutionResult { UsersResponse = Items(1), ErrorMessages = { "bad", " ", "worse" } };

            var reply = JObject.Parse(new ResponseBuilder(null).BuildSingleResponse(result, Request));

            Assert.Equal("FAIL", (string)reply["status"]);
            Assert.Equal("DETAILED_ERROR_UNEXPECTED", (string)reply["errorCode"]);
            Assert.False((bool)reply["success"]);
            Assert.True((bool)reply["failure"]);
            Assert.Equal("bad" + Environment.NewLine + "worse" + Environment.NewLine, (string)reply["errorText"]);
            Assert.Equal(JTokenType.Null, reply["userList"].Type);
        }

        [Theory]
        [InlineData(true, "FAIL")]
        [InlineData(false, "SUCCESS")]
        public void ThrowFailTurnsALoginReplyToFail(bool throwFail, string status)
        {
            // Only THROW_FAIL decides the status here. accountFound and daysToExpiration are
            // copied into the reply in both cases.
            var result = new PowerShellExecutionResult { PasswordResponse = new PowershellLoginOperationResponse { accountFound = true, daysToExpiration = 3, THROW_FAIL = throwFail } };

            var reply = JObject.Parse(new ResponseBuilder(null).BuildSingleResponse(result, Request));

            Assert.Equal(status, (string)reply["status"]);
            Assert.True((bool)reply["accountFound"]);
            Assert.Equal(3, (int)reply["daysToExpiration"]);
        }
    }
}

// The connector's part: receives requests and test-connection broadcasts, and answers them with
// an empty, successful result (no script is run here). Ctrl+C stops it.
using System;
using System.Collections.Generic;
using System.Threading;
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using LogCmdlet;
using Newtonsoft.Json;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Workers;
using SharedModels.Entities;

// The log manager, crypt and response builder are created once and shared by every receiver and
// sender below.
var log = LogHelper.LogManager;
var crypt = new SymmetricCrypt(new DPAPIWorker());
var responseBuilder = new ResponseBuilder(log);
// Every receiver is collected here so that one loop can attach the console handlers and start them
// all, and a later loop can dispose them all.
var receivers = new List<RabbitMQReceiver>();

var connectionParamsBuilder = new RabbitMQConnectionParamsBuilder(crypt, log);
connectionParamsBuilder.SetConfig(LogHelper.Config);
// The settings are read once at this point. Going by the builder tests, Build yields one params
// object per named queue, and a queue entry with no names is skipped and logged.
foreach (var connectionParams in connectionParamsBuilder.Build())
{
    var receiver = new RabbitMQReceiver(connectionParams, CommunicationType.Data, log);
    var sender = new RabbitMQDataSender(connectionParams, log);
    receiver.OnRequestReceived += (s, e) =>
    {
        var request = JsonConvert.DeserializeObject<RequestParams>(e.Message);
        request.TypeId = e.TypeId;
        request.CorrelationID = e.CorrelationId;
        // The reply goes to the message's reply-to queue. SenderTests shows that a null queue name
        // falls back to the configured response queue.
        request.QueueName = e.ReplyToUrl;
        // BuildResponse can yield several replies because long user or group lists are split into
        // batches. Each reply keeps the request's operation, type and correlation id.
        foreach (var reply in responseBuilder.BuildResponse(new PowerShellExecutionResult(), request))
        {
            sender.SendRequest(reply, request.RequestId, request.QueueName, e.Operation, request.TypeId, request.CorrelationID);
        }
        // The message is acked only after every reply has been sent, so it leaves the queue only
        // once it has been answered.
        e.Ack();
    };
    receivers.Add(receiver);
}

// The broadcast params come from the Configurator rather than from the per-queue list, so there is
// one broadcast receiver however many queues are configured.
var broadcastParams = new RabbitMQBroadcastConnectionParams(LogHelper.Configurator, crypt);
var broadcastReceiver = new RabbitMQReceiver(broadcastParams, CommunicationType.BroadcastDashboard, log);
var broadcastSender = new RabbitMQBroadcastSender(broadcastParams, log);
broadcastReceiver.OnRequestReceived += (s, e) =>
{
    var request = JsonConvert.DeserializeObject<RequestParams>(e.Message);
    // No queue is named here. The receiver tests show this reply arriving on
    // TestConnectorReplyQueue with API_NAME TestConnection.
    broadcastSender.SendRequest(responseBuilder.BuildSingleResponse(new PowerShellExecutionResult(), request), request.RequestId, correlationId: e.CorrelationId);
    e.Ack();
};
receivers.Add(broadcastReceiver);

foreach (var receiver in receivers)
{
    // The handlers are attached before Run, so events raised during start-up are printed too.
    receiver.OnError += (s, message) => Console.WriteLine($"{s}: ERROR {message}");
    receiver.OnInfo += (s, message) => Console.WriteLine($"{s}: {message}");
    receiver.Run();
}

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) =>
{
    // Cancelling the default Ctrl+C action keeps the process alive after Wait returns, so the
    // disposal loop still runs.
    e.Cancel = true;
    stop.Set();
};
Console.WriteLine($"Listening on {receivers.Count} receiver(s); Ctrl+C stops.");
stop.Wait();

foreach (var receiver in receivers)
{
    receiver.Dispose();
}

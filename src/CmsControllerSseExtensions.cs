/*
 * Runs a background task and streams its progress to the calling HTTP client as server-sent
 * events. A monitored background action waits for the client to connect, queues a pending message,
 * then runs the caller's action with a callback that queues each result. Meanwhile the request
 * thread hands its context to the client, which carries the queued results out.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.MonitorExecution;
using QuaraNo.Cms.Signals.Models;
using QuaraNo.Common;

namespace QuaraNo.Cms.Signals
{
    public static class CmsControllerSseExtensions
    {
        /// <summary>
        /// When true, a request whose Accept header lacks the event-stream type is rejected before
        /// any work is scheduled.
        /// </summary>
        public static bool ValidateSSEHeader { get; set; }
        /// <exception cref="SSEClientNotAcceptedException"></exception>
        public static IActionResult HandleWithSseMessages(this CmsRequestContextControllerBase controller, CancellationToken cancellation, string uniqueExectionId, Action<Action<ICmsClientTaskResult?>> action, Action<Exception> error)
        {
            ILogger? logger;
            int waitForConnectionTimeout;
            ManualResetEvent waitForClient;
            SignalHandlerClient client;

            if (ValidateSSEHeader && !controller.HttpContext.Request.HasAcceptTypeEventStream()) 
                throw new SSEClientNotAcceptedException();

            var requestContext = controller.RequestContext;
            var monitorService = requestContext.GetService<ICmsMonitorExecutionService>();
            logger = requestContext.GetService<ILoggerFactory>()?.CreateLogger(controller.GetType().FullName!);

            // Milliseconds the background action waits for the client to connect before it fails
            // with a timeout.
            waitForConnectionTimeout = 10000;
            waitForClient = new ManualResetEvent(false);
            client = new() { OnConnected = () => { waitForClient.Set(); } };

            // ExecuteAsync is not awaited, so the request thread goes straight on to serve the
            // client while this action runs.
            monitorService.ExecuteAsync(new()
            {
                Identifier = uniqueExectionId,
                UniqueExecution = true,
                Action = () =>
                {
                    // Cancellation sets the same event so the wait returns early instead of
                    // running out the timeout; the IsCancellationRequested check below tells that
                    // apart from a real connect.
                    using var reg = cancellation.Register(() =>
                    {
                        waitForClient.Set();
                    });

                    CmsClientTaskState? state = null;
                    // A Done or Error result is recorded in state and queued as the last message;
                    // other states are queued as not complete, and null results are dropped.
                    Action<ICmsClientTaskResult?> callback = (result) =>
                    {
                        if (result == null)
                            return;

                        bool complete = false;

                        switch (result.State.To<CmsClientTaskState?>().GetValueOrDefault())
                        {
                            case CmsClientTaskState.Done:
                                {
                                    state = CmsClientTaskState.Done;
                                    complete = true;
                                    break;
                                }
                            case CmsClientTaskState.Error:
                                {
                                    state = CmsClientTaskState.Error;
                                    complete = true;
                                    break;
                                }
                        }

                        client.Enqueue(result, complete);
                    };

                    // If neither a connect nor a cancellation arrives in time, the thrown
                    // exception goes to the Error handler below.
                    if (!waitForClient.WaitOne(waitForConnectionTimeout))
                        throw new SSEClientConnectionTimeoutException();

                    if (cancellation.IsCancellationRequested)
                        throw new CancelledException();

                    client.Enqueue(new CmsClientTaskResult()
                    {
                        Succes = true,
                        State = CmsClientTaskState.Pending.ToString(),
                        Message = "Initiating task"
                    });

                    // For example, an action that pushes Started then Done streams Pending,
                    // Started, Done, and the closing message below is skipped.
                    action?.Invoke(callback);

                    // The action returned without reporting Done or Error, so a closing Done
                    // result ends the stream.
                    if (state == null)
                    {
                        client.Enqueue(new CmsClientTaskResult()
                        {
                            Succes = true,
                            State = CmsClientTaskState.Done.ToString()
                        }, true);
                    }

                    client.CancelAfterSendQueue = true;
                },
                Error = (ex) =>
                {
                    logger?.LogError(ex, ex.Message);
                    // An error result is queued only while the client's handle is not cancelled;
                    // the caller's error callback runs either way.
                    if (client.Handle?.Cancelled != true) 
                    {
                        client.Enqueue(new CmsClientTaskResult()
                        {
                            Succes = false,
                            State = CmsClientTaskState.Error.ToString(),
                            Error = ex.Message
                        }, true);
                    }
                    error?.Invoke(ex);
                }
            });

            client.CreateSignalHandlerAndWaitForMessages(controller.HttpContext, requestContext, cancellation);
            // The response has already been written by the client, so nothing else is added here.
            return new EmptyResult();
        }
    }
}

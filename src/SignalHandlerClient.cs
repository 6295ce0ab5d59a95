/*
 * Streams queued messages to one HTTP client as server-sent events. A request enters through
 * CreateSignalHandlerAndWaitForMessages or AddHandlerAndWaitForMessages, which sets the SSE
 * headers, writes the retry line, registers the handle with the iSignalHandler service from
 * request services, and then blocks the request thread in WaitAndHandleMessages. That loop waits
 * on the handle, queues a ping when the line has been idle, and writes each dequeued string as a
 * data frame through SendQueueAsync. The Handle property is shared state: it is set for the length
 * of the blocking call so that Enqueue and CancelAfterSendQueue reach the active handle, and the
 * finally block clears it when the handle is removed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Signals.Models;
using System.Text;

namespace QuaraNo.Cms.Signals
{
    public class SignalHandlerClient
    {
        /// <summary>
        /// Browsers' EventSource only accepts a stream with the text/event-stream content type.
        /// </summary>
        public const string EventStreamContentType = @"text/event-stream; charset=utf-8";
        public const string EventStreamTransferEncoding = "Transfer-Encoding";
        public const string EventStreamTransferEncodingValue = "chunked";
        public const string HeaderConnection = @"Connection";
        public const string EventStreamConnection = @"keep-alive";
        public const string HeaderCacheControl = @"Cache-Control";
        /// <summary>
        /// Setting X-Accel-Buffering to no asks nginx-style reverse proxies not to buffer the
        /// response, so each event reaches the client as soon as it is written.
        /// </summary>
        public const string HeaderXAccelBuffering = @"X-Accel-Buffering";
        /// <summary>
        /// The default for RetryTimeout, which is written as the SSE retry field that EventSource
        /// reads in milliseconds.
        /// </summary>
        public const int SseRetry = 5000; // 5 seconds

        /// <summary>
        /// </summary>
        public virtual ILogger Logger { get; protected set; }

        /// <summary>
        /// </summary>
        public virtual HttpResponseSignalHandle Handle { get; protected set; }

        /// <summary>
        /// </summary>
        public virtual bool FlushAfterWrite { get; set; } = false;

        /// <summary>
        /// Enables SSE handle handler for client using HttpResponse write stream
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="handle"></param>
        /// <param name="initialMessage"></param>
        public virtual void AddHandlerAndWaitForMessages<T>(HttpContext httpContext, T handle, object initialMessage) where T : HttpResponseSignalHandle, new()
        {
            // Passes no cancellation token, so only handle cancellation or a request abort ends
            // the wait.
            AddHandlerAndWaitForMessages(httpContext, handle, null, initialMessage);
        }

        /// <summary>
        /// Get HTTP response stream as SSE
        /// </summary>
        /// <param name="httpContext"></param>
        protected virtual void SetHeaders(HttpContext httpContext)
        {
            SetHeaders(httpContext.Response);
        }

        protected virtual void SetHeaders(HttpResponse response)
        {
            response.ContentType = EventStreamContentType;
            // TryAdd leaves unchanged any header that earlier code has already set.
            response.Headers.TryAdd(HeaderConnection, EventStreamConnection);
            response.Headers.TryAdd(HeaderCacheControl, "no-cache");
            response.Headers.TryAdd(HeaderXAccelBuffering, "no");
        }

        /// <summary>
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="handle"></param>
        /// <param name="initialMessage"></param>
        public virtual void AddHandlerAndWaitForMessages<T>(HttpContext httpContext, T handle, CancellationToken? cancellation, object initialMessage) where T : HttpResponseSignalHandle, new()
        {
            // Published before registration so Enqueue calls on this client reach the handle
            // during the wait; the finally block clears it again.
            Handle = handle;

            // Resolved from the request's DI container. This throw happens before the try, so
            // unlike the later failures it propagates to the caller.
            var signalHandler = httpContext.RequestServices.GetService<iSignalHandler>();
            if (signalHandler == null)
                throw new Exception("Signal handler not available");

            var response = httpContext.Response;

            SetHeaders(response);

            var added = false;
            try
            {
                // The retry field goes first. With the default this writes "retry: 5000" and a
                // blank line, telling the browser to reconnect 5000 ms after the stream drops. The
                // line is sent even if the state check below then fails.
                response.WriteAsync($"retry: {RetryTimeout}\n\n").Wait();

                if (FlushAfterWrite)
                    response.Body.FlushAsync().Wait();
                 

                // Checked before Add so a handle is never registered with a handler that is not
                // started; the throw is caught below and only logged.
                if (signalHandler.State != SignalHandlerState.Started)
                {
                    throw new Exception("Signal handler not in state started");
                }
                signalHandler.Add(handle);
                // Records that Add succeeded, so the finally block removes only a handle that was
                // actually registered.
                added = true;

                if (initialMessage != null)
                {
                    // Queued through the handler, so it is written by the first SendQueue pass,
                    // which runs after the first WaitOne returns.
                    signalHandler.AddMessageToQueue(handle, initialMessage);
                }

                WaitAndHandleMessages(response, handle, cancellation);
                // Marks the handle as finished before the finally block removes it.
                handle.Cancelled = true;
            }
            catch (Exception ex)
            {
                // Any failure after the headers, such as the state check or a write error, ends
                // the stream here; it is logged and not rethrown, so the request completes
                // normally.
                handle.Cancelled = true;
                Logger?.LogError(ex, ex.Message);
            }
            finally
            {
                // Cleared so that any later Enqueue call throws "Handle removed" instead of
                // queueing to an ended stream.
                Handle = null;
                Logger?.LogDebug("Handle removed");

                if (added)
                    signalHandler.Remove(handle);
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="requestContext"></param>
        public virtual void CreateSignalHandlerAndWaitForMessages(HttpContext httpContext, CmsRequestContext requestContext)
        {
            CreateSignalHandlerAndWaitForMessages(httpContext, requestContext, null);
        }

        /// <summary>
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="requestContext"></param>
        /// <param name="initialMessage"></param>
        public virtual void CreateSignalHandlerAndWaitForMessages(HttpContext httpContext, CmsRequestContext requestContext, object initialMessage)
        {
            CreateSignalHandlerAndWaitForMessages(httpContext, requestContext, null, initialMessage);
        }

        /// <summary>
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="requestContext"></param>
        /// <param name="cancel"></param>
        public virtual void CreateSignalHandlerAndWaitForMessages(HttpContext httpContext, CmsRequestContext requestContext, CancellationToken? cancel)
        {
            CreateSignalHandlerAndWaitForMessages(httpContext, requestContext, cancel, null);
        }

        /// <summary>
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="requestContext"></param>
        /// <param name="cancel"></param>
        /// <param name="initialMessage"></param>
        public virtual void CreateSignalHandlerAndWaitForMessages(HttpContext httpContext, CmsRequestContext requestContext, CancellationToken? cancel, object initialMessage)
        {
            // Builds a handle bound to this request and tagged with the account and session ids;
            // each id is null when the request context has no account or session.
            var handler = new HttpResponseSignalHandle()
            {
                Context = httpContext,
                FkAccount = requestContext.Account?.Id,
                FkSession = requestContext.Session?.SessionId
            };

            AddHandlerAndWaitForMessages(httpContext, handler, cancel, initialMessage);
        }

        /// <summary>
        /// Check if request has been aborted by client or timeout
        /// </summary>
        /// <param name="signal"></param>
        /// <returns></returns>
        protected virtual bool RequestAborted(HttpResponseSignalHandle signal)
        {
            // A null Context counts as not aborted, because comparing with == true turns a null
            // result into false.
            return signal.Context?.RequestAborted.IsCancellationRequested == true;
        }

        /// <summary>
        /// Execute while loop while waiting for messages and send them
        /// </summary>
        /// <param name="response"></param>
        /// <param name="signal"></param>
        protected virtual void WaitAndHandleMessages(HttpResponse response, HttpResponseSignalHandle signal)
        {
            WaitAndHandleMessages(response, signal, null);
        }

        public virtual Action? OnConnected { get; set; }
        public virtual Action<string>? OnMessageSend { get; set; }

        /// <summary>
        /// Execute while loop while waiting for messages and send them
        /// </summary>
        /// <param name="response"></param>
        /// <param name="signal"></param>
        /// <param name="cancellation"></param>
        protected virtual void WaitAndHandleMessages(HttpResponse response, HttpResponseSignalHandle signal, CancellationToken? cancellation)
        {
           // Raised once per wait, before any message is sent.
           OnConnected?.Invoke();

            // When the token fires, signal.Release is called; the registration is disposed in
            // finally so the callback cannot run after the loop has ended. With no token,
            // regCancellation is null.
            var regCancellation = cancellation?.Register(() =>
            {
                signal.Release();
            });
           
            try
            {
                Logger?.LogDebug($"Cancelled={signal?.Cancelled}, cancellationRequested={cancellation?.IsCancellationRequested}");
                // Each pass waits up to WaitTimeout ms (10000 by default) and checks these exit
                // conditions again before sending.
                while (
                    !signal.Cancelled
                    && !RequestAborted(signal)
                    && cancellation?.IsCancellationRequested != true
                )
                {
                    // Returns either when the handle is signalled or after WaitTimeout; both paths
                    // go on to the ping check and the send, so a timeout with an empty queue
                    // writes nothing unless a ping is due.
                    signal.WaitOne(WaitTimeout);

                    // A disconnect is copied into Cancelled so that SendQueueAsync and later
                    // readers of the handle also see the stream as ended.
                    if (RequestAborted(signal))
                        signal.Cancelled = true;

                    if (signal.Cancelled)
                        break;

                    // A cancelled token leaves at once, without sending what is still queued.
                    if (cancellation?.IsCancellationRequested == true)
                        return;

                    // Runs on every pass, not only after timeouts, but it queues a ping only when
                    // the line is idle.
                    OnTimeout(signal);

                    // send queue in signal
                    SendQueue(response, signal);
                }
            }
            finally
            {
                regCancellation?.Dispose();
            }
        }

        protected virtual void OnTimeout(HttpResponseSignalHandle signal)
        {
            // A ping is queued only when pinging is on, the queue is empty and the last send was
            // more than 15000 ms ago. For example, if LastSend was 16000 ms ago, a PingModel
            // carrying the handle id is queued and the SendQueue call that follows writes it.
            if (sendPing && !signal.HasQueuedMessages)
            {
                if ((DateTime.Now - signal.LastSend).TotalMilliseconds > 15000)
                    signal.Enqueue(new PingModel() { Ping = signal.HandleId });
            }
        }

        /// <summary>
        /// Enqueue message in handle queue
        /// </summary>
        /// <param name="model"></param>
        public virtual void Enqueue(object model)
        {
            // Fails when no wait is active, since Handle is set only inside
            // AddHandlerAndWaitForMessages.
            if (Handle == null)
                throw new Exception("Handle removed");
            Handle?.Enqueue(model);
        }

        /// <summary>
        /// Enqueue message in handle queue
        /// </summary>
        /// <param name="model"></param>
        /// <param name="cancelAfterSendQueue"></param>
        public virtual void Enqueue(object model, bool cancelAfterSendQueue)
        {
            if (Handle == null)
                throw new Exception("Handle removed");
            // The flag is set before the model is queued, so the sender already sees it once this
            // message is sent.
            CancelAfterSendQueue = cancelAfterSendQueue;
            Handle.Enqueue(model);
        }

        /// <summary>
        /// Set or unset CancelAfterSendQueue
        /// </summary>
        public virtual bool CancelAfterSendQueue
        {
            // Goes through Handle, so it is only valid while a wait is active.
            get => Handle.CancelAfterSendQueue;
            set => Handle.CancelAfterSendQueue = value;
        }
        protected virtual void SendQueue(HttpResponse response, HttpResponseSignalHandle signal)
        {
            // Blocks the loop's thread until the whole queue is written, so the next WaitOne
            // starts only after sending has finished.
            SendQueueAsync(response, signal).Wait();
        }
        protected virtual async Task SendQueueAsync(HttpResponse response, HttpResponseSignalHandle signal)
        {
            // The client's abort token cancels pending writes; the exception this raises is caught
            // below and ends the stream.
            var cancellation = response.HttpContext.RequestAborted;

            // Drains until the handle is cancelled or Dequeue returns something other than a
            // string; a null result fails the pattern and ends the drain.
            while (!signal.Cancelled && signal.Dequeue() is string msg)
            {
                // An empty string is skipped without writing, but it still reaches the
                // CancelAfterSendQueue check.
                if (!string.IsNullOrEmpty(msg))
                {
                    try
                    {
                        // Each message becomes one SSE event. For example, msg {"a":1} is written
                        // as "data: {"a":1}" followed by two newlines, which closes the event.
                        await response.WriteAsync("data: ", cancellation);
                        await response.WriteAsync(msg, cancellation);
                        await response.WriteAsync("\n\n", cancellation);
                        if (FlushAfterWrite)
                            await response.Body.FlushAsync();
                        // Updated only after a successful write; OnTimeout compares against it to
                        // decide when a ping is due.
                        signal.LastSend = DateTime.Now;
                        OnMessageSend?.Invoke(msg);
                    }
                    catch
                    {
                        // Any write or flush failure, including cancellation on disconnect,
                        // cancels the handle so the outer wait loop ends too.
                        signal.Cancelled = true;
                        break;
                    }
                }

                // Checked after every message, so with CancelAfterSendQueue set the stream closes
                // as soon as the last queued message has been sent.
                if (signal.CancelAfterSendQueue && signal.QueueEmpty)
                {
                    signal.Cancelled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Timeout in milliseconds to wait for messages
        /// </summary>
        public virtual int WaitTimeout { get; set; } = 10000;

        /// <summary>
        /// Send ping messages
        /// </summary>
        public virtual bool sendPing { get; set; } = true;

        /// <summary>
        /// Arguement to SSE transmit to set default value on broser if connection to SSE is dropped
        /// </summary>
        public int RetryTimeout { get; set; } = SseRetry;
    }

}

using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using QuaraNo.Cms.Session;

namespace QuaraNo.Cms.Signals
{
    /// <summary>
    /// A signal handle
    /// </summary>
    public class HttpResponseSignalHandle : IDisposable
    {
        private bool _cancelled = false;
        protected virtual Queue<string> Queue { get; } = new();
        [IgnoreDataMember] public DisconnectDelegate? OnDisconnect;

        [IgnoreDataMember]
        protected virtual ManualResetEvent Wait { get; } = new ManualResetEvent(false);
        /// <summary>
        /// Context holding the basic http info for this response
        /// </summary>
        [IgnoreDataMember]
        public virtual HttpContext Context { get; set; }
        /// <summary>
        /// This handle id
        /// </summary>
        public virtual int? HandleId { get; set; }
        /// <summary>
        /// Datetime the handle has been created
        /// </summary>
        public virtual DateTime Created { get; } = DateTime.Now;
        /// <summary>
        /// Datetime the last signal has been send to the handle
        /// </summary>
        public virtual DateTime LastSend { get; set; } = DateTime.Now;
        /// <summary>
        /// Queue has messages awaiting for send
        /// </summary>
        public virtual bool HasQueuedMessages
        {
            get => Queue.Count > 0;
        }
        /// <summary>
        /// FK user account
        /// - nullable
        /// </summary>
        public virtual uint? FkAccount { get; set; }
        /// <summary>
        /// FK user session
        /// - nullable
        /// </summary>
        public virtual uint? FkSession { get; set; }
        /// <summary>
        /// Diconnection detected or handle has been disconnected
        /// </summary>
        public virtual bool Cancelled
        {
            get => _cancelled;
            set => _cancelled = value;
        }
        public virtual bool CancelAfterSendQueue { get; set; }
        /// <summary>
        /// Is this connection authenticated by session authentication
        /// </summary>
        [IgnoreDataMember]
        public virtual SessionRequestValidationModel? SessionModel { get; set; }
        /// <summary>
        /// Request token after session authentication
        /// </summary>
        public virtual string? RequestToken { get; set; }
        public virtual void WaitOne(int waitTimeout)
        {
            Wait.WaitOne(waitTimeout);
            Wait.Reset();
        }
        /// <summary>
        /// Wake up the thread waiting on this handle; the event stays set until its next WaitOne returns
        /// </summary>
        public virtual void Release()
        {
            Wait.Set();
        }
        /// <summary>
        /// Enqueue a message for the handle
        /// </summary>
        /// <param name="model"></param>
        public virtual void Enqueue(object model)
        {
            if (model == null)
                return;
            lock (Queue)
            {
                Queue.Enqueue(JsonConvert.SerializeObject(model));
                Release();
            }
        }
        /// <summary>
        /// Dequeue a message
        /// </summary>
        public virtual string? Dequeue()
        {
            lock (Queue)
            {
                if (Queue.Count > 0)
                    return Queue.Dequeue();
                return null;
            }
        }
        /// <summary>
        /// Queue is empty
        /// </summary>
        public virtual bool QueueEmpty
        {
            get
            {
                lock (Queue)
                    return Queue.Count == 0;
            }
        }
        /// <summary>
        /// Cancel this handle, set the httpcontext to closed
        /// </summary>
        public virtual void Cancel()
        {
            if (!Interlocked.Exchange(ref _cancelled, true))
                Wait.Set();
        }
        public virtual void Dispose()
        {
            Cancel();
            OnDisconnect?.Invoke(this);
        }
    }
}

/*
 * Helpers that wrap a message, state or payload in a successful CmsClientTaskResult and pass it to
 * a progress callback. Every overload does nothing when the callback is null, so a task can report
 * progress without checking for a listener.
 */
using System;
using QuaraNo.Cms.Signals.Models;

namespace QuaraNo.Cms.Signals
{
    public static class SseCallbackExtensions
    {

        /// <summary>
        /// A plain text update is always reported as Started, so it never marks the task as
        /// finished.
        /// </summary>
        public static void PushUpdate(this Action<CmsClientTaskResult>? callback, string msg)
        {
            if (callback != null)
            {
                callback.Invoke(new()
                {
                    Message = msg,
                    Succes = true,
                    State = CmsClientTaskState.Started.ToString()
                });
            }
        }
        /// <summary>
        /// The caller picks the state, which is how a Done or Error result can be sent.
        /// </summary>
        public static void PushUpdate(this Action<CmsClientTaskResult>? callback, CmsClientTaskState state, string msg)
        {
            if (callback != null)
            {
                callback.Invoke(new()
                {
                    Message = msg,
                    Succes = true,
                    State = state.ToString()
                });
            }
        }
        public static void PushUpdate(this Action<CmsClientTaskResult>? callback, CmsClientTaskResult result)
        {
            if (callback == null)
                return;
            callback.Invoke(result);
        }
        /// <summary>
        /// The payload goes in Data with no message, also reported as Started.
        /// </summary>
        public static void PushUpdate(this Action<CmsClientTaskResult>? callback, object payload)
        {
            if (callback == null)
                return;

            CmsClientTaskResult result = new CmsClientTaskResult()
            {
                Data = payload,
                Succes = true,
                State = CmsClientTaskState.Started.ToString()
            };
            callback.Invoke(result);
        }
    }
}

using System.Collections.Generic;
using QuaraNo.Cms.Session;

namespace QuaraNo.Cms.Signals
{
    /// <summary>
    /// Handle for receiving and sending signals
    /// </summary>
    public interface iSignalHandler
    {
        /// <summary>
        /// Create a new handle
        /// </summary>
        HttpResponseSignalHandle Create();
        /// <summary>
        /// Add signal message to the handle queue
        /// </summary>
        void AddMessageToQueue(HttpResponseSignalHandle pointer, object model);
        /// <summary>
        /// Disconnect a signal handle
        /// </summary>
        void RemoveHandle(HttpResponseSignalHandle pointer);
        /// <summary>
        /// List all connected signal handles
        /// </summary>
        List<HttpResponseSignalHandle> List();
    }
}

using System.Collections.Generic;
using QuaraNo.Cms.Session;

namespace QuaraNo.Cms.Signals
{
    /// <summary>
    /// Handle for receiving and sending signals
    /// </summary>
    public partial interface iSignalHandler
    {
        /// <summary>
        /// Create a new handle
        /// </summary>
        HttpResponseSignalHandle Create();
        /// <summary>
        /// Disconnect a signal handle
        /// </summary>
        void RemoveHandle(HttpResponseSignalHandle handle);
    }
}

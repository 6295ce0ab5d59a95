using QuaraNo.Cms.Common;

namespace QuaraNo.Cms.Signals;

public delegate void DisconnectDelegate(HttpResponseSignalHandle handle);

/// <summary>
/// Signal handler state
/// </summary>
public enum SignalHandlerState
{
    Pending = 0,
    Started = 1,
    Stopped = 2
}

public partial interface iSignalHandler
{
    /// <summary>
    /// </summary>
    void Stop();

    /// <summary>
    /// </summary>
    /// <param name="handler"></param>
    /// <returns></returns>
    HttpResponseSignalHandle Add(HttpResponseSignalHandle handler);

    /// <summary>
    /// </summary>
    List<HttpResponseSignalHandle> List();

    /// <summary>
    /// </summary>
    /// <param name="handle"></param>
    /// <exception cref="Exception"></exception>
    void Remove(HttpResponseSignalHandle handle);
    /// <summary>
    /// </summary>
    /// <param name="handle"></param>
    /// <param name="model"></param>
    void AddMessageToQueue(HttpResponseSignalHandle handle, object model);

    /// <summary>
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Signal handler state
    /// </summary>
    SignalHandlerState State { get; }
    /// <summary>
    /// </summary>
    bool Running { get; }
    /// <summary>
    /// </summary>
    /// <param name="model"></param>
    /// <param name="account"></param>
    void SendMessage(iAccountModel account, object model);

    /// <summary>
    /// </summary>
    /// <param name="handler"></param>
    /// <param name="model"></param>
    void SendMessage(HttpResponseSignalHandle handler, object model);

    /// <summary>
    /// </summary>
    /// <param name="handler"></param>
    /// <param name="model"></param>
    void SendMessageAndCancel(HttpResponseSignalHandle handler, object model);

    /// <summary>
    /// </summary>
    /// <param name="handlers"></param>
    /// <param name="model"></param>
    void SendMessage(List<HttpResponseSignalHandle> handlers, object model);
}

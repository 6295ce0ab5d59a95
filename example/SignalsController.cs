using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Signals;
using QuaraNo.Cms.Signals.Models;

namespace QuaraNo.Cms.Example;

/// <summary>
/// Serves every signal job: /signals/{action}
/// </summary>
public class SignalsController(CmsRequestContext requestContext, iSignalHandler handler, ILogger<SignalsController> logger)
    : ApiSignalControllerBase(requestContext, handler)
{
    /// <summary>
    /// Event stream of the messages sent to this connection
    /// </summary>
    public void Connect()
    {
        new SignalHandlerClient().CreateSignalHandlerAndWaitForMessages(HttpContext, RequestContext, HttpContext.RequestAborted, Message("Connected"));
    }

    public void SendToAll(string? text) => SignalHandler.SendMessageToAll(Message(text));

    public void SendToAllExceptMe(string? text) => SignalHandler.SendMessageToAllExceptMe(RequestContext, Message(text));

    public void SendToMyAccount(string? text) => SignalHandler.SendMessage(RequestContext.Account!, Message(text));

    /// <summary>
    /// Streams the text back in blocks of four characters; an empty text fails the task
    /// </summary>
    public IActionResult RunTask(string? text, CancellationToken cancellation)
    {
        return this.HandleWithSseMessages(cancellation, $"task-{RequestContext.Session?.SessionId}", callback =>
        {
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException("No text given");
            text.AsBlocks(4, block => callback.PushUpdate(block));
        }, ex => logger.LogWarning("Task failed: {Message}", ex.Message));
    }

    private static MessageModel Message(string? text) => new() { Message = text, CreatedOn = DateTime.Now };
}

/*
 * Broadcasts a model by queueing it on each handle the signal handler lists.
 */
namespace QuaraNo.Cms.Signals
{
    public static class iSignalClientExtensions
    {
        public static void SendMessageToAll(this iSignalHandler signalHandler, object model)
        {
            signalHandler.List().ForEach((handler) => signalHandler.AddMessageToQueue(handler, model));
        }

        public static void SendMessageToAllExceptMe(this iSignalHandler signalHandler, CmsRequestContext requestContext, object model)
        {
            signalHandler.List().ForEach((handler) =>
            {
                // Handles whose session matches the caller's own session are skipped; every other
                // listed handle gets the message.
                if (handler.FkSession == requestContext.Session.SessionId)
                    return;
                signalHandler.AddMessageToQueue(handler, model);
            });
        }
    }
}

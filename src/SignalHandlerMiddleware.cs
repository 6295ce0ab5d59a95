/*
 * Hands every request straight to the next middleware and does no request work itself; its role is
 * to stop the shared signal handler when the host begins shutting down. Conventional middleware is
 * constructed once, so the constructor registers Stop on ApplicationStopping a single time.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaraNo.Cms.Signals;

public class SignalHandlerMiddleware
{
    private readonly RequestDelegate _next;

    public readonly ILogger Logger;

    public readonly iSignalHandler SignalHandler;

    public SignalHandlerMiddleware(RequestDelegate next, ILogger<SignalHandlerMiddleware> logger, IHostApplicationLifetime applicationLifetime, iSignalHandler signalHandler)
    {
        _next = next;
        Logger = logger;
        SignalHandler = signalHandler;

        applicationLifetime.ApplicationStopping.Register(Stop);
    }

    public void Stop()
    {
        Logger?.LogInformation("SignalHandlerMiddleware stop called");
        SignalHandler?.Stop();
    }

    public async Task Invoke(HttpContext context)
    {
        await _next(context);
    }

}

/*
 * Registers SignalHandler as the application's single iSignalHandler and adds the middleware that
 * stops it at shutdown. SignalHandlerClient resolves that same instance from request services.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraNo.Cms.Signals;

public static class SignalMiddlewareExtensions
{
    public static IServiceCollection AddSignalHandler(this IServiceCollection services)
    {
        services.AddSingleton<iSignalHandler, SignalHandler>();
        return services;
    }

    public static IApplicationBuilder UseSignalHandlerMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<SignalHandlerMiddleware>();
    }

}

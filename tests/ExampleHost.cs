using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace QuaraNo.Cms.Signals.Tests;

/// <summary>
/// The example app in a test server, with its log lines kept in Log
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>, ILoggerProvider, ILogger
{
    public readonly ConcurrentQueue<string> Log = new();

    public iSignalHandler Handler => Services.GetRequiredService<iSignalHandler>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureLogging(logging => logging.ClearProviders().AddProvider(this));
    }

    /// <summary>
    /// Sends a request as the account (with roles) and session given; text goes as a form field
    /// </summary>
    public Task<HttpResponseMessage> Send(string action, uint? account = null, uint? session = null, string? roles = null, string? text = null, string? accept = null)
    {
        var request = new HttpRequestMessage(text == null ? HttpMethod.Get : HttpMethod.Post, "/signals/" + action);
        if (account != null)
            request.Headers.Add("X-Account-Id", account.ToString());
        if (roles != null)
            request.Headers.Add("X-Account-Roles", roles);
        if (session != null)
            request.Headers.Add("X-Session-Id", session.ToString());
        if (accept != null)
            request.Headers.Add("Accept", accept);
        if (text != null)
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["text"] = text });
        return CreateClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// Opens /signals/connect and reads up to its initial message, so the handle is in the list
    /// </summary>
    public async Task<StreamReader> Connect(uint? account = null, uint? session = null)
    {
        var response = await Send("connect", account, session);
        var stream = new StreamReader(await response.Content.ReadAsStreamAsync());
        Assert.Contains("\"Message\":\"Connected\"", await NextData(stream));
        return stream;
    }

    /// <summary>
    /// The next data line of the stream without its "data: ", null once the stream has ended
    /// </summary>
    public static async Task<string?> NextData(StreamReader stream)
    {
        string? line;
        do
            line = await stream.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        while (line != null && !line.StartsWith("data: "));
        return line?["data: ".Length..];
    }

    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;
    IDisposable? ILogger.BeginScope<TState>(TState state) => null;
    bool ILogger.IsEnabled(LogLevel logLevel) => true;
    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Log.Enqueue(formatter(state, exception));
}

/*
 * Drives the example app end to end through ExampleHost and reads each event stream line by line.
 * A stream opens with a retry line and a Connected message. It then receives broadcasts, sends
 * aimed at an account or session, pings and task updates. A null from NextData marks the end of a
 * stream, which the tests expect after a cancel, a removal, a finished task or host shutdown. Each
 * test builds its own host, so its handles and handler don't carry over to other tests.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using static QuaraNo.Cms.Signals.Tests.ExampleHost;

namespace QuaraNo.Cms.Signals.Tests;

public class StreamTests
{
    [Fact]
    public async Task ConnectStreamsRetryInitialMessageBroadcastAndPing()
    {
        using var host = new ExampleHost();
        // The request carries no Accept header, yet the connect stream is still served as
        // text/event-stream.
        var response = await host.Send("connect");
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        var stream = new StreamReader(await response.Content.ReadAsStreamAsync());
        // Before any data, the first line gives the client's reconnect delay in milliseconds.
        Assert.Equal("retry: 5000", await stream.ReadLineAsync());
        Assert.Contains("\"Message\":\"Connected\"", await NextData(stream));

        await host.Send("sendtoall", text: "hello");
        Assert.Contains("\"Message\":\"hello\"", await NextData(stream));

        // Single, because this host has only this one open connection.
        var handle = host.Handler.List().Single();
        // Backdating LastSend by 20 seconds makes the handle look idle, so the next data line
        // expected is a ping that carries its HandleId.
        handle.LastSend = DateTime.Now.AddSeconds(-20);
        Assert.Contains($"\"Ping\":{handle.HandleId},", await NextData(stream));
    }

    [Fact]
    public async Task FlushAfterWriteStreamsWhereSynchronousIOIsRefused()
    {
        using var host = new ExampleHost();
        // The derived host adds the startup filter, and both hosts are disposed when the test
        // ends.
        using var flushing = host.WithWebHostBuilder(builder => builder.ConfigureServices(services => services.AddTransient<IStartupFilter, FlushingConnect>()));
        var stream = new StreamReader(await flushing.CreateClient().GetStreamAsync("/flushing"));
        Assert.Equal("retry: 5000", await stream.ReadLineAsync());
        Assert.Contains("\"Message\":\"Connected\"", await NextData(stream));
    }

    /// <summary>
    /// Serves /flushing, the stream of a client that flushes after each write
    /// </summary>
    private class FlushingConnect : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // The route is mapped before next(app), so /flushing is answered ahead of the app's
            // own middleware and its request context stays without account or session.
            app.Map("/flushing", flushing => flushing.Run(context =>
            {
                // The scoped context is taken from the request services and handed over directly,
                // as the controller does through injection.
                new SignalHandlerClient { FlushAfterWrite = true }.CreateSignalHandlerAndWaitForMessages(context, context.RequestServices.GetRequiredService<CmsRequestContext>(), context.RequestAborted, new { Message = "Connected" });
                return Task.CompletedTask;
            }));
            next(app);
        };
    }
}

public class SendTests
{
    [Fact]
    public async Task SendToAllExceptMeSkipsMySession()
    {
        using var host = new ExampleHost();
        // Connect waits for the Connected message, so both handles are listed before anything is
        // sent.
        var mine = await host.Connect(session: 1);
        var other = await host.Connect(session: 2);

        // This is sent as session 1, so only the other stream should get it.
        await host.Send("sendtoallexceptme", session: 1, text: "not mine");
        Assert.Contains("not mine", await NextData(other));
        await host.Send("sendtoall", text: "all");
        // The next line on mine is the broadcast, which shows "not mine" never reached session 1.
        Assert.Contains("\"Message\":\"all\"", await NextData(mine));
    }

    [Fact]
    public async Task SendToMyAccountReachesEachConnectionOfThatAccountOnly()
    {
        using var host = new ExampleHost();
        var first = await host.Connect(account: 1, session: 1);
        var second = await host.Connect(account: 1, session: 2);
        var otherAccount = await host.Connect(account: 2, session: 3);

        // Sessions 1 and 2 both belong to account 1, so each gets the message, while session 3 of
        // account 2 does not.
        await host.Send("sendtomyaccount", account: 1, session: 1, text: "account 1");
        Assert.Contains("account 1", await NextData(first));
        Assert.Contains("account 1", await NextData(second));
        await host.Send("sendtoall", text: "all");
        // The next line on otherAccount being the broadcast shows that account 2 was skipped.
        Assert.Contains("\"Message\":\"all\"", await NextData(otherAccount));
    }
}

public class SignalConnectionsTests
{
    [Fact]
    public async Task AdminGetsTheOpenHandlesOthersAreRefused()
    {
        using var host = new ExampleHost();
        await host.Connect(account: 7, session: 8);

        // Account 1 with the Admin role asks for the list, while the open connection belongs to
        // account 7 in session 8.
        var response = await host.Send("signalconnections", account: 1, roles: "Admin");
        var result = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.True((bool)result["succes"]!);
        var handle = (JObject)result["data"]!.Single();
        // This response uses camelCase names, unlike the PascalCase data lines of the streams.
        Assert.Equal(host.Handler.List().Single().HandleId, (int)handle["handleId"]!);
        Assert.Equal(7, (int)handle["fkAccount"]!);
        Assert.Equal(8, (int)handle["fkSession"]!);
        Assert.Null(handle["context"]);

        // With no X-Account-Id the request is a visitor, giving 401. Account 2 sends no roles
        // header, so its roles are 0, which lack Admin, giving 403.
        Assert.Equal(401, (int)(await host.Send("signalconnections")).StatusCode);
        Assert.Equal(403, (int)(await host.Send("signalconnections", account: 2)).StatusCode);
    }
}

public class TaskTests
{
    [Fact]
    public async Task TaskStreamsItsBlocksThenDoneAndEnds()
    {
        using var host = new ExampleHost();
        // "abcdefg" in blocks of four gives "abcd" and then "efg", each as its own update after
        // the Pending message.
        var stream = new StreamReader(await (await host.Send("runtask", session: 1, text: "abcdefg")).Content.ReadAsStreamAsync());

        var pending = JObject.Parse((await NextData(stream))!);
        Assert.Equal("Pending", (string?)pending["State"]);
        Assert.Equal("Initiating task", (string?)pending["Message"]);
        Assert.Equal("abcd", (string?)JObject.Parse((await NextData(stream))!)["Message"]);
        Assert.Equal("efg", (string?)JObject.Parse((await NextData(stream))!)["Message"]);
        Assert.Equal("Done", (string?)JObject.Parse((await NextData(stream))!)["State"]);
        // The task's stream ends right after Done.
        Assert.Null(await NextData(stream));
    }

    [Fact]
    public async Task FailingTaskEndsInErrorAndCallsTheErrorCallback()
    {
        using var host = new ExampleHost();
        // An empty text still posts a form field, and the empty value fails the controller's check
        // before any block is pushed.
        var stream = new StreamReader(await (await host.Send("runtask", session: 2, text: "")).Content.ReadAsStreamAsync());

        Assert.Equal("Pending", (string?)JObject.Parse((await NextData(stream))!)["State"]);
        var error = JObject.Parse((await NextData(stream))!);
        Assert.Equal("Error", (string?)error["State"]);
        Assert.False((bool)error["Succes"]!);
        Assert.Equal("No text given", (string?)error["Error"]);
        Assert.Null(await NextData(stream));
        // The error callback writes through the logger, which this host queues in Log.
        Assert.Contains("Task failed: No text given", host.Log);
    }

    [Fact]
    public async Task ValidatedHeaderRefusesARequestThatTakesNoEventStream()
    {
        using var host = new ExampleHost();
        // The switch is static, so it is reset in finally to keep other tests from seeing it.
        CmsControllerSseExtensions.ValidateSSEHeader = true;
        try
        {
            // An Accept header without text/event-stream is refused with 500. Sessions 3 and 4
            // give different task identifiers.
            Assert.Equal(500, (int)(await host.Send("runtask", session: 3, text: "abc", accept: "application/json")).StatusCode);
            var accepted = await host.Send("runtask", session: 4, text: "abc", accept: "text/event-stream");
            Assert.Equal(200, (int)accepted.StatusCode);
        }
        finally
        {
            CmsControllerSseExtensions.ValidateSSEHeader = false;
        }
    }
}

public class HandleTests
{
    [Fact]
    public async Task SendAndCancelSendToAListAndRemoveHandle()
    {
        using var host = new ExampleHost();
        var first = await host.Connect(session: 1);
        var second = await host.Connect(session: 2);
        var third = await host.Connect(session: 3);
        // Ordering by FkSession lines the handles up with first, second and third.
        var handles = host.Handler.List().OrderBy(h => h.FkSession).ToList();

        host.Handler.SendMessageAndCancel(handles[0], new { Message = "last" });
        Assert.Contains("last", await NextData(first));
        // A null right after the message shows the cancel closed the first stream.
        Assert.Null(await NextData(first));

        // The list holds only the handles of sessions 2 and 3.
        host.Handler.SendMessage(handles.Skip(1).ToList(), new { Message = "to the list" });
        Assert.Contains("to the list", await NextData(second));
        Assert.Contains("to the list", await NextData(third));

        host.Handler.RemoveHandle(handles[2]);
        // Removing the handle ends the third stream, with no further data line.
        Assert.Null(await NextData(third));
    }
}

public class StopTests
{
    [Fact]
    public async Task StoppingTheHostEndsEveryStreamAndStopsTheHandler()
    {
        using var host = new ExampleHost();
        var first = await host.Connect(session: 1);
        var second = await host.Connect(session: 2);
        var handler = host.Handler;

        // Stopping the application ends both open streams, and the handler taken before the stop
        // then reports Stopped.
        host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        Assert.Null(await NextData(first));
        Assert.Null(await NextData(second));
        Assert.Equal(SignalHandlerState.Stopped, handler.State);
    }
}

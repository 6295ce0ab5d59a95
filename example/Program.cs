/*
 * Builds the web app that serves the signal actions through the default controller route.
 */
using QuaraNo.Cms;
using QuaraNo.Cms.Example;
using QuaraNo.Cms.MonitorExecution;
using QuaraNo.Cms.Signals;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddScoped<CmsRequestContext>();
builder.Services.AddSingleton<ICmsMonitorExecutionService, CmsMonitorExecutionService>();
builder.Services.AddSignalHandler();

var app = builder.Build();
app.UseSignalHandlerMiddleware();
// This runs before routing, so each controller sees the account and session that were filled from
// the headers.
app.UseSignInStandIn();
app.MapDefaultControllerRoute();
app.Run();

/*
 * Builds the playground web app with controllers, the bot worker services registered under the
 * instance name "bot-worker 01" with the default tag team=playground, and token authentication. It
 * then adds four sample bots before serving requests.
 */
using BotWorker.Abstractions.IServices;
using BotWorker.AspNet.Extents;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.RegisterBotWorkerBackServices("bot-worker 01", [typeof(TimeoutException)], new() { ["team"] = "playground" });
builder.Services.AddAuthentication().AddBotWorkerAuthentication(builder.Configuration["Token"]!);

var app = builder.Build();

// The bots are added before app.Run, so they already exist when the first request arrives.
var managerBotService = app.Services.GetRequiredService<IManagerBotService>();
await managerBotService.AddBot("sleeper", token => Task.Delay(TimeSpan.FromSeconds(5), token), new() { ["speed"] = "slow" });
await managerBotService.AddBot("reports/daily", token => Task.CompletedTask);
// The tests expect this TimeoutException failure to leave its bot active, while the
// InvalidOperationException below deactivates its bot.
await managerBotService.AddBot("retrying", token => throw new TimeoutException("The service timed out."));
await managerBotService.AddBot("failing", token => throw new InvalidOperationException("The work is broken."));

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

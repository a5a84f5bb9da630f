// Stand-in for the program's backend service; the service itself lives in Backend.cs.
// dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 [--token-minutes 60] [--free-transforms 50]
using CalbeRen.ApiServer;

var options = new ConfigurationBuilder().AddCommandLine(args).Build();
var backend = new Backend(options.GetValue("token-minutes", 60), options.GetValue("free-transforms", 50));
var app = await backend.StartAsync(options["urls"] ?? "http://127.0.0.1:5080");
await app.WaitForShutdownAsync();

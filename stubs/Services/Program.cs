// Stand-in of the maker's servers, on this machine (run with --urls http://127.0.0.1:5080):
// the account API that WelriRia.Core calls (AccountApi.cs), keeping its users and licences
// in the Parse server of stubs/parse (ParseStore.cs).
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var parse = new ParseStore(app.Configuration["ParseUrl"] ?? "http://127.0.0.1:1337/1/");
AccountApi.Map(app, parse, app.Configuration["ApiKey"] ?? "YOUR_API_KEY");
GuideFiles.Map(app); // the guide CDN and the on-site guide server (GuideFiles.cs)

app.Run();

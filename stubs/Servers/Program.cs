// Stand-in for the app's four servers: the command line that starts them; see README.md.
// dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5080 --data ./ServerData
using Servers;

string Arg(string name, string fallback)
{
    int i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

string data = Arg("--data", "ServerData");
var app = await ServerHost.StartAsync(data, Arg("--urls", "http://127.0.0.1:5080"));
Console.WriteLine($"Server stand-ins listening on {string.Join(", ", app.Urls)}, data in {Path.GetFullPath(data)}");
await app.WaitForShutdownAsync();

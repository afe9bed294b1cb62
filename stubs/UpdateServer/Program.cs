// Stand-in for the update server that MainWindow.GetLatestVersionAsync asks for the newest
// published version: GET /version.txt answers with the version given on the command line.
// Run:   dotnet run --project stubs/UpdateServer -- <version> [port]   (default 5081, 127.0.0.1 only)
// Then:  SELRENIA_UPDATE_URL=http://127.0.0.1:5081 for the program.
if (args.Length == 0 || !Version.TryParse(args[0], out var version))
{
    Console.Error.WriteLine("usage: UpdateServer <version> [port]");
    return 1;
}
int port = args.Length > 1 ? int.Parse(args[1]) : 5081;
var app = WebApplication.Create();
app.MapGet("/version.txt", () => version.ToString());
app.Run($"http://127.0.0.1:{port}");
return 0;

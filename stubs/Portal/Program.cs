// Stand-in for the arcade portal server, so that ARCADE OS can be run on one machine.
// Start: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:8080 --games FOLDER
using System.Net;

var app = WebApplication.CreateBuilder(args).Build();
string gamesDir = Path.GetFullPath(app.Configuration["games"] ?? ".");

app.MapGet("/", () => Results.Content(
    "<html><body>"
    + string.Concat(Directory.GetFiles(gamesDir, "*.exe")
        .Select(Path.GetFileName)
        .Select(n => $"<p><a href=\"/api/local/{Uri.EscapeDataString(n!)}\">{WebUtility.HtmlEncode(n)}</a></p>"))
    + "</body></html>",
    "text/html"));

app.MapGet("/api/local/{name}", (string name) =>
{
    string path = Path.Combine(gamesDir, Path.GetFileName(name));
    return File.Exists(path)
        ? Results.File(path, "application/octet-stream", Path.GetFileName(path))
        : Results.NotFound();
});

app.Run();

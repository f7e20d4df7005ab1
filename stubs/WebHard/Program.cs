// Stands in for the web-hard site for tests and local runs: dotnet run --project stubs/WebHard -- <folder> [port]
using WebHard;

if (args.Length < 1 || !Directory.Exists(args[0]) || (args.Length > 1 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/WebHard -- <folder> [port]");
    return 2;
}
var folder = args[0];
var port = args.Length > 1 ? int.Parse(args[1]) : 44300;

await using var site = new StandInSite(folder);
site.AddUser("demo", "demo");
site.AddDownloadJob("1", "demo", Directory.GetFiles(folder).Select(p => new StandInSite.ServedFile(Path.GetFileName(p))).ToArray());
site.AddUploadJob("2", "demo", "1", "1", "1", "데모 게시물");
await site.StartAsync(port);

Console.WriteLine($"stand-in site: https://{site.Host}  file server: 127.0.0.1:{FileServer.Port}");
Console.WriteLine($"certificate: {Path.Combine(AppContext.BaseDirectory, "localhost.crt")}");
Console.WriteLine($"GardaVio.exe download {site.Host} demo 1 demo");
Console.WriteLine($"GardaVio.exe upload {site.Host} demo 2 demo");
Console.WriteLine("Ctrl+C stops.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;

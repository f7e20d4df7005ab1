using System.Runtime.CompilerServices;
using GardaVio.Core;
using WebHard;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaVio.Tests;

/// <summary>
/// One stand-in site for the whole run (its file server has a fixed port), serving files from a temporary
/// folder. HOME points at a temporary folder too, so the registry-less defaults (Downloads) land there.
/// </summary>
internal static class Site
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gardavio-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Home = Path.Combine(Root, "home");
    public static readonly string Served = Path.Combine(Root, "served");
    private static readonly Lazy<StandInSite> _site = new(() =>
    {
        var s = new StandInSite(Served);
        s.StartAsync().GetAwaiter().GetResult();
        return s;
    });
    private static int _ids;

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Served);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static StandInSite Server => _site.Value;

    /// <summary>A new user name (each test its own account).</summary>
    public static string NewId(string prefix) => prefix + Interlocked.Increment(ref _ids);

    /// <summary>A served file of the given size with content that depends on its name.</summary>
    public static string Serve(string name, int size)
    {
        var path = Path.Combine(Served, name);
        File.WriteAllBytes(path, Bytes(name, size));
        return path;
    }

    public static byte[] Bytes(string seed, int size)
    {
        var b = new byte[size];
        new Random(seed.GetHashCode()).NextBytes(b);
        return b;
    }

    public static string Md5(byte[] b) => Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(b));

    /// <summary>Writes the DRM stand-in's block list (one "code\tkey" line each).</summary>
    public static void BlockList(params string[] lines) =>
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "btfslib", "blocklist.txt"), lines);

    public static string BtfsLog()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "btfslib", "btfs.log");
        return File.Exists(p) ? File.ReadAllText(p) : "";
    }

    public static BtfsService Btfs()
    {
        var b = new BtfsService(true);
        b.Initialize();
        Assert.True(b.Available, b.InitError);
        return b;
    }

    /// <summary>Waits until the condition holds (bounded).</summary>
    public static async Task Until(Func<bool> cond, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GalleryServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Cli;
using PhotoGallery.Data;
using SkiaSharp;
using Spectre.Console;
using Xunit;

// Program.Main works on the static AnsiConsole and on the appsettings.json beside the binary.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoGallery.Cli.Tests;

/// <summary>
/// Runs the program as a user does, through Program.Main, and hands back its exit code and text.
/// </summary>
public static class Cli
{
    // One console for the whole run: Spectre.Console.Cli keeps the console it first wrote help to.
    private static readonly StringWriter _writer = new();

    static Cli()
    {
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(_writer),
        });
        AnsiConsole.Profile.Width = 250;
    }

    public static (int ExitCode, string Output) Run(params string[] args)
    {
        _writer.GetStringBuilder().Clear();
        // Off the test's synchronization context, so that the command's awaits cannot deadlock.
        int exitCode = Task.Run(() => Program.Main(args)).GetAwaiter().GetResult();
        return (exitCode, _writer.ToString());
    }
}

/// <summary>
/// A temporary folder, removed on dispose.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("photoq-test-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, byte[] content)
    {
        string full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        return full;
    }

    /// <summary>
    /// A real image, so that the gallery can make its thumbnails; the size varies with width.
    /// </summary>
    public string WriteImage(string relative, int width = 40)
    {
        using var bitmap = new SKBitmap(width, 30);
        bitmap.Erase(new SKColor((byte)(width * 5), 80, 160));
        var format = relative.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        using var data = SKImage.FromBitmap(bitmap).Encode(format, 90);
        return Write(relative, data.ToArray());
    }

    /// <summary>
    /// Every file under the folder, relative, with its bytes.
    /// </summary>
    public Dictionary<string, byte[]> Files() =>
        Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories)
            .ToDictionary(f => System.IO.Path.GetRelativePath(Path, f).Replace('\\', '/'), File.ReadAllBytes);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// Replaces the appsettings.json (and an environment file) beside the binary, and puts the
/// original back on dispose.
/// </summary>
public sealed class AppSettings : IDisposable
{
    public static readonly string FilePath = System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly string _original = File.ReadAllText(FilePath);
    private readonly List<string> _extraFiles = [];

    public AppSettings(object defaults) => File.WriteAllText(FilePath, JsonSerializer.Serialize(new { Defaults = defaults }));

    public static string Read() => File.ReadAllText(FilePath);

    public void WriteEnvironmentFile(string environment, object defaults)
    {
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, $"appsettings.{environment}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { Defaults = defaults }));
        _extraFiles.Add(path);
    }

    public void Dispose()
    {
        File.WriteAllText(FilePath, _original);
        _extraFiles.ForEach(File.Delete);
    }
}

/// <summary>
/// The stand-in gallery server, in process, on a fresh PostgreSQL database and data root, with the
/// account alice/secret and the tenants photos and other.
/// </summary>
public sealed class Gallery : IAsyncDisposable
{
    private static readonly string _server =
        Environment.GetEnvironmentVariable("PHOTOQ_TEST_DB") ?? "Host=localhost;Username=photoq;Password=photoq";

    private readonly WebApplication _app;

    private Gallery(WebApplication app, string url, string connectionString, TempDir dataRoot)
    {
        _app = app;
        Url = url;
        ConnectionString = connectionString;
        DataRoot = dataRoot;
    }

    public string Url { get; }
    public string ConnectionString { get; }
    public TempDir DataRoot { get; }

    /// <summary>
    /// The flags that reach the server as alice.
    /// </summary>
    public string[] Api => ["--url", Url, "--account", "alice", "--password", "secret"];

    public static async Task<Gallery> StartAsync()
    {
        string connectionString = $"{_server};Database=photoq_test_{Guid.NewGuid():N}";
        var dataRoot = new TempDir();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string url = $"http://127.0.0.1:{port}";

        var app = await GalleryServerHost.StartAsync(
        [
            "--urls", url,
            $"--Gallery:ConnectionString={connectionString}",
            $"--Gallery:DataRoot={dataRoot.Path}",
            "--Gallery:Account=alice",
            "--Gallery:Password=secret",
            "--Gallery:Tenants:0=photos",
            "--Gallery:Tenants:1=other",
            "--Logging:LogLevel:Default=Warning",
        ]);
        return new Gallery(app, url, connectionString, dataRoot);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        var options = new DbContextOptionsBuilder<PhotoGalleryDbContext>().UseNpgsql(ConnectionString).Options;
        await using (var db = new PhotoGalleryDbContext(options))
            await db.Database.EnsureDeletedAsync();
        DataRoot.Dispose();
    }
}

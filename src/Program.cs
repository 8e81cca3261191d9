/*
 * Entry point of the photoq command-line tool. It prints a banner, loads optional JSON settings
 * from the binary's folder and registers them in a service collection. It then builds a
 * Spectre.Console.Cli CommandApp with seven commands, three of them hidden from the help listing.
 * The registrar links the service collection to the app so commands can be created with the
 * configuration available. When the arguments are empty or a lone help flag, a custom usage panel
 * is printed first; app.Run then parses the arguments and runs the chosen command, and its result
 * becomes the process exit code.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PhotoGallery.Cli.Commands;
using PhotoGallery.Cli.Infrastructure;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PhotoGallery.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        // Printed before any parsing, so the banner appears on every run, including help output
        // and argument errors.
        AnsiConsole.MarkupLine("[bold cyan]photoq[/] [dim]—[/] [blue]PhotoQ CLI[/] [dim]- (c) 2026 PhotoQ by Northwind Labs[/]");

        // The base path is the binary's directory, not the working directory, so settings are
        // found wherever the tool is launched from. The environment-specific file is added second,
        // so its keys override appsettings.json; with DOTNET_ENVIRONMENT unset it looks for
        // appsettings.Production.json. Both files are optional, so a missing file yields empty
        // configuration rather than an exception.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production"}.json", optional: true)
            .Build();

        var services = new ServiceCollection();
        // Registered as a singleton so commands resolved through the registrar can take the built
        // configuration as a dependency.
        services.AddSingleton<IConfiguration>(configuration);

        var registrar = new TypeRegistrar(services);
        // CommandApp uses the registrar (an ITypeRegistrar) to construct command instances, which
        // is how commands reach the services registered above.
        var app = new CommandApp(registrar);

        app.Configure(config =>
        {
            config.SetApplicationName("photoq");

            // Descriptions contain Spectre markup such as [cyan]...[/], which is rendered when
            // help is shown, so literal square brackets in this text would need escaping.
            config.AddCommand<PullCommand>("pull")
                .WithDescription("Pull from the gallery server to a local folder.\n" +
                                 "The server is the source of truth — files are downloaded to the local folder.\n" +
                                 "Deletions happen by default; use [cyan]--nodelete[/] to only add and update.\n" +
                                 "Use [cyan]--nofiles[/] to sync the container structure without transferring files.\n" +
                                 "Use [cyan]--emptyfolders[/] to include empty folders (skipped by default).")
                .WithExample("pull")
                .WithExample("pull", "--nodelete")
                .WithExample("pull", "--tenant", "photos", "--folder", "./export")
                .WithExample("pull", "--filter", "*.jpg", "*.png");

            config.AddCommand<PushCommand>("push")
                .WithDescription("Push from a local folder to the gallery server.\n" +
                                 "The local folder is the source of truth — files are uploaded to the server.\n" +
                                 "Deletions happen by default; use [cyan]--nodelete[/] to only add and update.\n" +
                                 "Use [cyan]--nofiles[/] to sync the container structure without transferring files.\n" +
                                 "Use [cyan]--emptyfolders[/] to include empty folders (skipped by default).")
                .WithExample("push")
                .WithExample("push", "--nodelete")
                .WithExample("push", "--tenant", "photos", "--folder", "./photos")
                .WithExample("push", "--nofiles");

            // IsHidden keeps the command out of the help listing while it can still be invoked by
            // name.
            config.AddCommand<DirectCommand>("direct")
                .WithDescription("Synchronise a local folder with a gallery tenant via direct database and file storage access.\n" +
                                 "Works the same as [cyan]sync[/] but bypasses the REST API — requires a PostgreSQL connection string\n" +
                                 "and direct access to the blob storage root on disk.\n" +
                                 "Intended for server-side maintenance or environments where the API is unavailable.")
                .WithExample("direct", "--db", "Host=db;Database=gallery;Username=gallery_web", "--dataroot", "/exports/gallery-test", "--mode", "client")
                .WithExample("direct", "--db", "Host=db;Database=gallery;Username=gallery_web", "--dataroot", "/exports/gallery-test", "--mode", "server", "--nodelete")
                .IsHidden();

            config.AddCommand<RescueCommand>("rescue")
                .WithDescription("Recover original files from .gfi sidecar files stored alongside blobs in the data root.\n" +
                                 "Each .gfi file contains the original human-readable path (e.g. tenant/album/photo.jpg).\n" +
                                 "The matching blob is copied to the output folder, restoring the original directory structure.\n" +
                                 "No database connection is needed — recovery is based purely on the filesystem.")
                .WithExample("rescue", "--dataroot", "/exports/gallery-prod")
                .WithExample("rescue", "--dataroot", "/exports/gallery-prod", "--tenant", "photos")
                .WithExample("rescue", "--dataroot", "/exports/gallery-prod", "--folder", "./recovered")
                .IsHidden();

            config.AddCommand<LsCommand>("ls")
                .WithDescription("List containers (folders, albums) and files at a gallery path via the REST API.\n" +
                                 "Paths are slash-separated starting with the tenant slug.\n" +
                                 "Use a tenant slug to see top-level folders, or drill into a specific album to see files.")
                .WithExample("ls")
                .WithExample("ls", "my-tenant")
                .WithExample("ls", "my-tenant/vacation")
                .WithExample("ls", "my-tenant/vacation/summer-2025");

            // Not hidden, unlike recoverpw below, which reverses this command's effect on
            // appsettings.json.
            config.AddCommand<EncryptCommand>("encrypt")
                .WithDescription("Encrypt the plain-text password stored in appsettings.json.\n" +
                                 "The encrypted value is written back as [cyan]ENCRYPTED:{hex}[/] and is decrypted\n" +
                                 "transparently at runtime by all commands that need the password.");

            config.AddCommand<RecoverPwCommand>("recoverpw")
                .WithDescription("Decrypt the password in appsettings.json and write it back as plain text.\n" +
                                 "Displays the decrypted password on screen and replaces the encrypted value\n" +
                                 "in the config file with the original plain-text password.")
                .IsHidden();
        });

        // Show custom guide when no args or help is requested
        if (IsGlobalHelp(args))
        {
            // Written before app.Run, so the panel appears above whatever the app then prints for
            // the same arguments.
            PrintUsageGuide();
        }

        // The integer returned by the command app becomes the process exit code.
        return app.Run(args);
    }

    /// <summary>
    /// Only bare global help qualifies: "-h" alone gives true, while "pull --help" has two
    /// arguments and gives false, so command-level help gets no usage panel. The or-pattern applies
    /// to args[0], so any of the three flags matches.
    /// </summary>
    private static bool IsGlobalHelp(string[] args)
    {
        return args.Length == 0
            || (args.Length == 1 && args[0] is "--help" or "-h" or "-?");
    }

    private static void PrintUsageGuide()
    {
        // Rows stacks each markup line vertically, and Text.Empty adds a blank separator line. The
        // extension list shown here is separate from the set the scanner uses, so the two have to
        // be edited together.
        var content = new Rows(
            new Markup("[bold]Quick start[/]"),
            new Markup("  Configure defaults in [cyan]appsettings.json[/] next to the binary,"),
            new Markup("  then most commands work without extra flags."),
            Text.Empty,
            new Markup("[bold]Sync commands[/]"),
            new Markup("  [cyan]pull[/]   Download from server to local folder"),
            new Markup("  [cyan]push[/]   Upload from local folder to server"),
            Text.Empty,
            new Markup("[bold]Option resolution[/]  (in priority order)"),
            new Markup("  1. Command-line flag       [dim]--tenant photos[/]"),
            new Markup("  2. appsettings.json        [dim]Defaults section[/]"),
            new Markup("  3. Interactive prompt       [dim]asked at runtime[/]"),
            Text.Empty,
            new Markup("[bold]Supported image types[/]"),
            new Markup("  [dim].jpg .jpeg .png .gif .webp .bmp .tiff .tif[/]"),
            Text.Empty,
            new Markup("[bold]Password security[/]"),
            new Markup("  Run [cyan]photoq encrypt[/] to encrypt the password in appsettings.json."),
            new Markup("  Encrypted passwords are decrypted transparently at runtime."));

        AnsiConsole.Write(
            new Panel(content)
                .Border(BoxBorder.Rounded)
                .Padding(2, 1)
                .Header("[bold blue] Usage Guide [/]"));
        // Leaves a blank line between the panel and the help text that follows.
        AnsiConsole.WriteLine();
    }
}

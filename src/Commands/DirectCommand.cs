/*
 * Syncs a local folder with the gallery in one pass, in the direction given by --mode.
 * DirectSettings holds the command-line flags. ExecuteAsync validates them, fills in missing
 * values from configuration, and builds a service provider from the connection string and data
 * root. A DirectGalleryBackend over that provider feeds SyncEngine: the local scan and the gallery
 * snapshot become a plan, SyncRenderer shows the plan, the engine runs it while reporting
 * progress, and in client mode local deletions run afterwards.
 */
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PhotoGallery.Cli.Backends;
using PhotoGallery.Cli.Infrastructure;
using PhotoGallery.Cli.Output;
using PhotoGallery.Cli.Sync;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PhotoGallery.Cli.Commands;

/// <summary>
/// Db, DataRoot and Mode are required init-only properties. Tenant, Folder and Filter stay null
/// when omitted, which lets ExecuteAsync fall back to configuration.
/// </summary>
public class DirectSettings : CommandSettings
{
    [CommandOption("--tenant <SLUG>")]
    [Description("Tenant slug to sync (falls back to appsettings.json, then interactive prompt)")]
    public string? Tenant { get; init; }

    [CommandOption("--folder <PATH>")]
    [Description("Local folder path — destination in client mode, source in server mode")]
    public string? Folder { get; init; }

    [CommandOption("--db <CONNECTION_STRING>")]
    [Description("PostgreSQL connection string (e.g. Host=localhost;Database=gallery;Username=gallery_web)")]
    public required string Db { get; init; }

    [CommandOption("--dataroot <PATH>")]
    [Description("Root path of the gallery blob storage (contains sharded file directories and .gfi sidecars)")]
    public required string DataRoot { get; init; }

    [CommandOption("--mode <MODE>")]
    [Description("Sync direction: 'client' pulls from database, 'server' pushes to database")]
    public required string Mode { get; init; }

    [CommandOption("--nodelete")]
    [Description("Only add and update — never delete files or containers")]
    [DefaultValue(false)]
    public bool NoDelete { get; init; }

    [CommandOption("--folders")]
    [Description("Sync container structure (folders and albums) only, skip all file transfers")]
    [DefaultValue(false)]
    public bool Folders { get; init; }

    [CommandOption("--useemptyfolders")]
    [Description("Include empty directories as folders (by default only directories with images are synced)")]
    [DefaultValue(false)]
    public bool UseEmptyFolders { get; init; }

    [CommandOption("--filter <PATTERNS>")]
    [Description("Wildcard file filters, e.g. *.jpg *.png (default: all supported image types)")]
    public string[]? Filter { get; init; }
}

public class DirectCommand : AsyncCommand<DirectSettings>
{
    private readonly IConfiguration _configuration;

    public DirectCommand(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Returns 0 on success or when nothing needs doing. Returns 1 for an unknown mode, a missing
    /// folder, an exception, or any execution error count above zero.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, DirectSettings settings)
    {
        // Validate mode
        if (!Enum.TryParse<SyncMode>(settings.Mode, ignoreCase: true, out var syncMode))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] --mode must be 'server' or 'client'.");
            return 1;
        }

        // Resolve tenant from config or interactive prompt
        string tenant = OptionResolver.Resolve(settings.Tenant, "Tenant", _configuration, "tenant slug");

        // Resolve folder from config or interactive prompt
        string folder = OptionResolver.Resolve(settings.Folder, "Folder", _configuration, "local folder path");

        // Resolve filter from config or use defaults
        string[] filters = OptionResolver.ResolveArray(settings.Filter, "Filter", _configuration);

        // Validate folder exists
        if (!Directory.Exists(folder))
        {
            // The path is escaped because Spectre treats square brackets in text as markup tags.
            AnsiConsole.MarkupLine($"[red]Error:[/] Folder '{Markup.Escape(folder)}' does not exist.");
            return 1;
        }

        // Build sync options
        var options = new SyncOptions(
            Mode: syncMode,
            FoldersOnly: settings.Folders,
            NoDelete: settings.NoDelete,
            UseEmptyFolders: settings.UseEmptyFolders,
            Filters: filters);

        // Build service provider
        var services = new ServiceCollection();
        ServiceFactory.AddGalleryServices(services, settings.Db, settings.DataRoot);
        // The provider is built only after validation passes, so the early returns above have
        // nothing to dispose.
        var provider = services.BuildServiceProvider();

        try
        {
            var backend = new DirectGalleryBackend(provider);
            var engine = new SyncEngine();
            var renderer = new SyncRenderer();

            // Phase 1: scan local, load snapshot, and build plan
            GallerySnapshot? snapshot = null;
            // Both values are assigned inside the status callback. The null-forgiving uses below
            // rely on StartAsync having awaited that callback; if the callback throws, control
            // goes to the catch instead.
            LocalNode? localTree = null;

            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Loading snapshots...", async ctx =>
                {
                    ctx.Status("Scanning local folder...");
                    localTree = LocalFilesystemScanner.Scan(folder, options);
                    ctx.Status("Loading gallery snapshot...");
                    snapshot = await backend.GetSnapshotAsync(tenant);
                });

            // The planner receives the same options that shaped the local scan.
            var plan = engine.BuildPlan(localTree!, snapshot!, options);

            // Phase 2: render plan
            renderer.RenderPlan(plan, options);

            // Returning here still runs the finally block, so the provider is disposed.
            if (plan.Actions.Count == 0)
            {
                AnsiConsole.MarkupLine("[green]Everything is in sync. No actions needed.[/]");
                return 0;
            }

            // Phase 3: execute
            var startTime = DateTime.UtcNow;
            // The progress callback captures this variable and adds each event's bytes to it. For
            // example, events of 2048 and 512 bytes leave 2560 for the summary.
            long bytesTransferred = 0;

            int errors = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Executing...", async ctx =>
                {
                    return await engine.ExecuteAsync(
                        plan,
                        backend,
                        tenant,
                        folder,
                        syncMode,
                        onProgress: e =>
                        {
                            bytesTransferred += e.Bytes;
                            // The status shows the file name, else the path, else an empty line.
                            ctx.Status(e.Filename ?? e.Path ?? "");
                        });
                });

            // Phase 4: execute client deletes
            if (syncMode == SyncMode.Client)
            {
                // Client deletes run after the main execution and outside the spinner. Nothing
                // from this call is added to the error count.
                await engine.ExecuteClientDeletesAsync(plan, folder);
            }

            // Summary
            var elapsed = DateTime.UtcNow - startTime;
            // Elapsed time starts just before execution, so it leaves out scanning and planning
            // but includes client deletes.
            renderer.RenderSummary(plan, errors, bytesTransferred, elapsed);

            // Any nonzero error count makes the exit code 1, even though the summary was printed.
            return errors > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.WriteException(ex);
            return 1;
        }
        finally
        {
            // Runs on success, on early return and on exception alike.
            provider.Dispose();
        }
    }
}

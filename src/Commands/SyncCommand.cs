/*
 * Drives one sync run for both push and pull. It resolves options from the command line and
 * configuration, builds an authenticated API client, and loads the local tree and the remote
 * snapshot. It then asks the engine for a plan, renders it, executes it with a live status line,
 * and renders a summary. The mode sets the direction, and in client mode local deletes are applied
 * after the engine's run. The exit code is 0 on success or when nothing needs doing, and 1 on a
 * missing folder or URL, any action error, or an exception during loading or execution.
 */
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Spectre.Console;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Api;
using PhotoGallery.Cli.Backends;
using PhotoGallery.Cli.Infrastructure;
using PhotoGallery.Cli.Output;
using PhotoGallery.Cli.Sync;

namespace PhotoGallery.Cli.Commands;

public static class SyncExecutor
{
    public static async Task<int> RunAsync(SyncMode syncMode, SyncSettings settings, IConfiguration configuration)
    {
        // Each value comes from its option or the matching configuration key. The password goes
        // through the secret resolver and the filters through the array resolver.
        string tenant = OptionResolver.Resolve(settings.Tenant, "Tenant", configuration, "tenant slug");
        string folder = OptionResolver.Resolve(settings.Folder, "Folder", configuration, "local folder path");
        string account = OptionResolver.Resolve(settings.Account, "Account", configuration, "account name");
        string password = OptionResolver.ResolveSecret(settings.Password, "Password", configuration, "password");
        string[] configuredFilters = OptionResolver.ResolveArray(settings.Filter, "Filter", configuration);

        if (!Directory.Exists(folder))
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Folder '{Markup.Escape(folder)}' does not exist.");
            return 1;
        }

        string? apiUrl = OptionResolver.Resolve(settings.Url, "ApiUrl", configuration, "API URL");
        if (string.IsNullOrEmpty(apiUrl))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] No API URL provided. Use --url or set Defaults:ApiUrl in appsettings.json.");
            return 1;
        }

        SyncOptions options = new(syncMode, settings.NoFiles, settings.NoDelete, settings.EmptyFolders, configuredFilters);
        string normalizedBase = apiUrl.TrimEnd('/') + "/";

        using HttpClient plainHttpClient = new() { BaseAddress = new Uri(normalizedBase) };

        // The authenticator gets a client without the auth handler. The second client sends every
        // request through AuthDelegatingHandler, which is built on this same authenticator.
        ApiAuthenticator authenticator = new(plainHttpClient, account, password);
        AuthDelegatingHandler authHandler = new(authenticator)
        {
            InnerHandler = new HttpClientHandler()
        };

        using HttpClient authenticatedHttpClient = new(authHandler)
        {
            BaseAddress = new Uri(normalizedBase),
            Timeout = TimeSpan.FromMinutes(5)
        };

        GalleryApiClient apiClient = new(authenticatedHttpClient);
        ApiGalleryBackend backend = new(apiClient);

        SyncEngine engine = new();
        SyncRenderer renderer = new();

        try
        {
            GallerySnapshot? snapshot = null;
            LocalNode? localTree = null;

            // Authentication runs first, then the local scan, then the snapshot fetch. Both
            // results are captured from the lambda, hence the null-forgiving operators when the
            // plan is built.
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Loading snapshots...", async ctx =>
                {
                    ctx.Status("Authenticating...");
                    await authenticator.GetTokenAsync();

                    ctx.Status("Scanning local folder...");
                    localTree = LocalFilesystemScanner.Scan(folder, options);

                    ctx.Status("Loading gallery snapshot via API...");
                    snapshot = await backend.GetSnapshotAsync(tenant);
                });

            SyncPlan plan = engine.BuildPlan(localTree!, snapshot!, options);

            AnsiConsole.WriteLine();
            renderer.RenderPlan(plan, options);

            // An empty plan ends the run with exit code 0 before any timing or transfer state is
            // set up.
            if (plan.Actions.Count == 0)
            {
                AnsiConsole.MarkupLine("\n[green]Everything is in sync. No actions needed.[/]");
                return 0;
            }

            DateTime startTime = DateTime.UtcNow;
            int completed = 0;
            int totalActions = plan.Actions.Count;
            // Planned byte total for the status line, while transferred bytes are summed from
            // progress events.
            long totalBytes = plan.TotalTransferBytes;
            long bytesTransferred = 0;
            int errors = 0;
            string direction = syncMode == SyncMode.Client ? "downloading" : "uploading";

            // The callback updates the counters captured here for the status text. Once
            // ExecuteAsync finishes, errors takes the count it returns.
            errors = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync($"0/{totalActions} — {direction}...", async ctx =>
                {
                    return await engine.ExecuteAsync(
                        plan, backend, tenant, folder, syncMode,
                        onProgress: e =>
                        {
                            completed++;
                            bytesTransferred += e.Bytes;
                            if (e.IsError)
                            {
                                errors++;
                            }

                            TimeSpan elapsed = DateTime.UtcNow - startTime;
                            // Average speed since the start, guarded against zero elapsed time.
                            // For example, 10 MB after 4 seconds shows 2.5 MB/s.
                            double speed = elapsed.TotalSeconds > 0
                                ? bytesTransferred / elapsed.TotalSeconds
                                : 0;

                            string actionWord = e.Type switch
                            {
                                SyncActionType.UploadFile => "uploading",
                                SyncActionType.DownloadFile => "downloading",
                                SyncActionType.DeleteFile or SyncActionType.DeleteContainer => "deleting",
                                SyncActionType.CreateFolder or SyncActionType.CreateAlbum => "creating",
                                _ => "processing"
                            };

                            // Falls back to the action's path when the event has no filename.
                            string fileLabel = e.Filename ?? e.Path;
                            string statusLine = $"{completed}/{totalActions} — {SyncRenderer.FormatBytes(bytesTransferred)}/{SyncRenderer.FormatBytes(totalBytes)} — {SyncRenderer.FormatBytes((long)speed)}/s — {actionWord}: {fileLabel}";
                            ctx.Status(statusLine);
                        });
                });

            // Only pull removes local files, and it does so after all engine actions have
            // finished.
            if (syncMode == SyncMode.Client)
            {
                await engine.ExecuteClientDeletesAsync(plan, folder);
            }

            TimeSpan totalElapsed = DateTime.UtcNow - startTime;
            renderer.RenderSummary(plan, errors, bytesTransferred, totalElapsed);

            return errors > 0 ? 1 : 0;
        }
        catch (HttpRequestException httpEx)
        {
            // HTTP failures show only their message, while any other exception is printed in full
            // below.
            AnsiConsole.MarkupLine($"[red]API Error:[/] {Markup.Escape(httpEx.Message)}");
            return 1;
        }
        catch (Exception ex)
        {
            AnsiConsole.WriteException(ex, ExceptionFormats.Default);
            return 1;
        }
    }
}

public class SyncSettings : CommandSettings
{
    /// <summary>
    /// Spectre.Console.Cli calls this after binding options and before the command runs, so the
    /// conflicting flags are rejected before any work starts.
    /// </summary>
    public override ValidationResult Validate()
    {
        if (NoFiles && EmptyFolders)
        {
            return ValidationResult.Error("--nofiles and --emptyfolders are mutually exclusive.");
        }
        return ValidationResult.Success();
    }

    [CommandOption("--tenant <SLUG>")]
    [Description("Tenant slug to sync (falls back to appsettings.json, then interactive prompt)")]
    public string? Tenant { get; init; }

    [CommandOption("--folder <PATH>")]
    [Description("Local folder path — destination in client mode, source in server mode")]
    public string? Folder { get; init; }

    [CommandOption("--url <API_URL>")]
    [Description("Base URL of the gallery REST API (falls back to Defaults:ApiUrl in appsettings.json)")]
    public string? Url { get; init; }

    [CommandOption("--account <NAME>")]
    [Description("Account email or username for API authentication")]
    public string? Account { get; init; }

    [CommandOption("--password <PASSWORD>")]
    [Description("Password for authentication (supports ENCRYPTED: values, prompted if omitted)")]
    public string? Password { get; init; }

    [CommandOption("--nodelete")]
    [Description("Only add and update — never delete files or containers")]
    [DefaultValue(false)]
    public bool NoDelete { get; init; }

    [CommandOption("--nofiles")]
    [Description("Sync container structure (folders and albums) only, skip all file transfers")]
    [DefaultValue(false)]
    public bool NoFiles { get; init; }

    [CommandOption("--emptyfolders")]
    [Description("Include empty folders in sync (by default folders without files are skipped)")]
    [DefaultValue(false)]
    public bool EmptyFolders { get; init; }

    /// <summary>
    /// Several patterns bind into this array. When the option is absent, null is handed to
    /// ResolveArray together with the Filter configuration key.
    /// </summary>
    [CommandOption("--filter <PATTERNS>")]
    [Description("Wildcard file filters, e.g. *.jpg *.png (default: all supported image types)")]
    public string[]? Filter { get; init; }
}

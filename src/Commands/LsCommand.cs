/*
 * Lists one gallery container over the HTTP API, either the root or the container at a
 * slash-separated path, as colored tables. ExecuteAsync resolves the URL, account and password
 * from flags or configuration. It builds an authenticator on a plain HttpClient, plus a second
 * client whose AuthDelegatingHandler uses that authenticator. Under a status spinner it fetches a
 * token and then the container, and passes the result to renderContainer. That method prints a
 * header, then either the compact or the bordered view, and ends with a one-line count summary;
 * formatBytes formats sizes in all of them.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using PhotoGallery.Cli.Api;
using PhotoGallery.Cli.Infrastructure;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PhotoGallery.Cli.Commands;

public class LsCommand : AsyncCommand<LsSettings>
{
    private readonly IConfiguration _configuration;

    public LsCommand(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Returns 0 after rendering. Returns 1 when no URL resolves, or when authentication, fetching
    /// or rendering throws.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, LsSettings settings)
    {
        // Resolve settings from CLI flags, then config file defaults
        string resolvedUrl = OptionResolver.Resolve(settings.Url, "ApiUrl", _configuration, "API URL");
        if (string.IsNullOrEmpty(resolvedUrl))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] No API URL provided. Use --url or set Defaults:ApiUrl in appsettings.json.");
            return 1;
        }

        string resolvedAccount = OptionResolver.Resolve(settings.Account, "Account", _configuration, "account name");
        string resolvedPassword = OptionResolver.ResolveSecret(
            settings.Password, "Password", _configuration, "password");

        // Leading and trailing slashes are stripped, so '/a/b/' and 'a/b' request the same
        // container. An omitted path becomes the empty string, which requests the root and is
        // displayed as '/'.
        string path = settings.Path?.Trim('/') ?? "";

        // The trailing slash matters when relative request URIs are resolved: without it, the last
        // segment of the base path would be replaced rather than extended.
        string baseUrl = resolvedUrl.TrimEnd('/') + "/";
        var httpClient = new HttpClient { BaseAddress = new Uri(baseUrl) };
        // The authenticator gets the plain client, so its own token requests do not pass through
        // AuthDelegatingHandler.
        var authenticator = new ApiAuthenticator(httpClient, resolvedAccount, resolvedPassword);

        var handler = new AuthDelegatingHandler(authenticator)
        {
            InnerHandler = new HttpClientHandler()
        };
        // Requests sent through this client pass through the handler, which holds the
        // authenticator.
        var apiHttp = new HttpClient(handler) { BaseAddress = new Uri(baseUrl) };
        var apiClient = new GalleryApiClient(apiHttp);

        try
        {
            ApiContainerResponse? container = null;
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Loading...", async ctx =>
                {
                    ctx.Status("Authenticating...");
                    // Fetching the token up front means an authentication failure surfaces while
                    // the status still reads 'Authenticating...', before any container request is
                    // made.
                    await authenticator.GetTokenAsync();
                    ctx.Status(path == "" ? "Fetching tenants..." : $"Fetching {path}...");
                    container = await apiClient.GetContainerAsync(path);
                });

            // container is assigned inside the status callback, which has been awaited by this
            // point. The root path is displayed as '/'.
            renderContainer(container!, path == "" ? "/" : path, settings.Detail);
            return 0;
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException is caught before the general handler, so API failures print
            // only their escaped message instead of the full exception.
            AnsiConsole.MarkupLine($"[red]API Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
        catch (Exception ex)
        {
            AnsiConsole.WriteException(ex);
            return 1;
        }
    }

    /// <summary>
    /// The header color follows the container type, with white for any unrecognized type. The
    /// detail flag chooses between the bordered and compact views, and the summary line follows
    /// either way.
    /// </summary>
    private static void renderContainer(ApiContainerResponse container, string path, bool detail)
    {
        string color = container.Type switch
        {
            "root" => "yellow",
            "tenant" => "blue",
            "folder" => "cyan",
            "album" => "green",
            _ => "white"
        };

        AnsiConsole.MarkupLine($"[{color} bold]{container.Type}[/] [bold]{Markup.Escape(container.ContainerName)}[/] ({Markup.Escape(path)})");
        AnsiConsole.WriteLine();

        if (detail)
        {
            renderDetailView(container);
        }
        else
        {
            renderFlatView(container);
        }

        renderSummary(container);
    }

    /// <summary>
    /// Space-efficient, compact output without borders. Filters out
    /// visibility and age columns to keep width usable on narrow displays.
    /// </summary>
    private static void renderFlatView(ApiContainerResponse container)
    {
        // The property pattern skips the table when Children is null or empty; the same check
        // guards Files below.
        if (container.Children is { Count: > 0 })
        {
            var table = new Table()
                .Border(TableBorder.None)
                .AddColumn("[dim]Type[/]")
                .AddColumn("[dim]Slug[/]")
                .AddColumn("[dim]Name[/]")
                .AddColumn("[dim]Created[/]")
                .AddColumn(new TableColumn("[dim]Quota[/]").RightAligned())
                .AddColumn(new TableColumn("[dim]Max Files[/]").RightAligned())
                .AddColumn("[dim]Owner[/]");

            // Rows are sorted by name here, while the detail view keeps the order the API
            // returned.
            foreach (var child in container.Children.OrderBy(c => c.ContainerName))
            {
                string icon = child.Type switch
                {
                    "tenant" => "[blue]t[/]",
                    "folder" => "[cyan]f[/]",
                    "album" => "[green]a[/]",
                    _ => "[dim]?[/]"
                };

                // A missing quota, file limit or owner is shown as a dash.
                table.AddRow(
                    icon,
                    Markup.Escape(child.ContainerSlug),
                    Markup.Escape(child.ContainerName),
                    child.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                    child.QuotaBytes.HasValue ? formatBytes(child.QuotaBytes.Value) : "—",
                    child.MaxFileCount?.ToString() ?? "—",
                    child.OwnerLoginId?.ToString() ?? "—");
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        }

        if (container.Files is { Count: > 0 })
        {
            var table = new Table()
                .Border(TableBorder.None)
                .AddColumn("[dim]Filename[/]")
                .AddColumn(new TableColumn("[dim]Size[/]").RightAligned())
                .AddColumn("[dim]Content Type[/]")
                .AddColumn("[dim]Uploaded[/]")
                .AddColumn("[dim]Uploader[/]");

            foreach (var file in container.Files.OrderBy(f => f.OriginalFilename))
            {
                table.AddRow(
                    Markup.Escape(file.OriginalFilename),
                    formatBytes(file.SizeBytes),
                    Markup.Escape(file.ContentType),
                    file.UploadedAt.ToString("yyyy-MM-dd HH:mm"),
                    file.UploadedByLoginId?.ToString() ?? "—");
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        }
    }

    /// <summary>
    /// Detail view with Spectre.Console rendering: rounded borders, colors,
    /// alignment.
    /// </summary>
    private static void renderDetailView(ApiContainerResponse container)
    {
        if (container.Children is { Count: > 0 })
        {
            AnsiConsole.MarkupLine("[bold]Containers[/]");

            var table = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Type")
                .AddColumn("Slug")
                .AddColumn("Name")
                .AddColumn("Created")
                .AddColumn("Age")
                .AddColumn("Visible From")
                .AddColumn("Visible Until")
                .AddColumn(new TableColumn("Quota").RightAligned())
                .AddColumn(new TableColumn("Max Files").RightAligned())
                .AddColumn("Owner");

            foreach (var child in container.Children)
            {
                // Uses the same color mapping as the header in renderContainer, except that there
                // is no root case.
                string color = child.Type switch
                {
                    "tenant" => "blue",
                    "folder" => "cyan",
                    "album" => "green",
                    _ => "white"
                };

                table.AddRow(
                    $"[{color}]{child.Type}[/]",
                    Markup.Escape(child.ContainerSlug),
                    Markup.Escape(child.ContainerName),
                    child.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                    child.AgeRestriction?.ToString() ?? "—",
                    child.VisibleFrom?.ToString("yyyy-MM-dd HH:mm") ?? "—",
                    child.VisibleUntil?.ToString("yyyy-MM-dd HH:mm") ?? "—",
                    child.QuotaBytes.HasValue ? formatBytes(child.QuotaBytes.Value) : "—",
                    child.MaxFileCount?.ToString() ?? "—",
                    child.OwnerLoginId?.ToString() ?? "—");
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        }

        if (container.Files is { Count: > 0 })
        {
            AnsiConsole.MarkupLine("[bold]Files[/]");

            var table = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Type")
                .AddColumn("Filename")
                .AddColumn(new TableColumn("Size").RightAligned())
                .AddColumn("Uploaded")
                .AddColumn("Uploader");

            foreach (var file in container.Files)
            {
                // Every file row gets the same dim 'i' marker in the Type column. Content type is
                // shown only in the compact view.
                table.AddRow(
                    "[dim]i[/]",
                    Markup.Escape(file.OriginalFilename),
                    formatBytes(file.SizeBytes),
                    file.UploadedAt.ToString("yyyy-MM-dd HH:mm"),
                    file.UploadedByLoginId?.ToString() ?? "—");
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        }
    }

    /// <summary>
    /// Counts cover only the direct children and files, and the byte total sums file sizes only.
    /// For example, 2 children and one 1536-byte file print '2 containers, 1 file (1.5 KB)'. When
    /// both lists are null or empty, the line reads 'Empty'.
    /// </summary>
    private static void renderSummary(ApiContainerResponse container)
    {
        int childCount = container.Children?.Count ?? 0;
        int fileCount = container.Files?.Count ?? 0;
        long totalBytes = container.Files?.Sum(f => f.SizeBytes) ?? 0;

        var parts = new List<string>();
        if (childCount > 0) parts.Add($"{childCount} container{(childCount != 1 ? "s" : "")}");
        if (fileCount > 0) parts.Add($"{fileCount} file{(fileCount != 1 ? "s" : "")} ({formatBytes(totalBytes)})");

        if (parts.Count > 0)
        {
            AnsiConsole.MarkupLine($"[grey]{string.Join(", ", parts)}[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[grey]Empty[/]");
        }
    }

    /// <summary>
    /// Each unit is 1024 of the one before, and values from KB upward keep one decimal. For
    /// example, 1023 gives '1023 B', 1536 gives '1.5 KB' and 5242880 gives '5.0 MB'. Anything from
    /// 1024 cubed upward stays in GB, and the decimal separator follows the current culture.
    /// </summary>
    private static string formatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }
}

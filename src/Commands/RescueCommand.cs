/*
 * Recovers original files straight from blob storage, without the API. Every .gfi sidecar under
 * the data root holds a gallery-relative path, and the file sharing its base name is copied to
 * that path under the output folder. An optional tenant, taken from the option or Defaults:Tenant,
 * keeps only paths whose first segment matches it. Each sidecar ends as recovered, skipped or
 * error, and the counts are shown in a table.
 */
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Spectre.Console;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Infrastructure;

namespace PhotoGallery.Cli.Commands;

public class RescueSettings : CommandSettings
{
    [CommandOption("--folder <PATH>")]
    [Description("Output folder where recovered files are written (original directory structure is recreated)")]
    public string? Folder { get; init; }

    /// <summary>
    /// The folder must exist, or the command exits with code 1 before anything is written.
    /// </summary>
    [CommandOption("--dataroot <PATH>")]
    [Description("Root path of the gallery blob storage — scanned recursively for .gfi sidecar files")]
    public required string DataRoot { get; init; }

    [CommandOption("--tenant <SLUG>")]
    [Description("Only recover files belonging to this tenant (matched on the first path segment in the .gfi)")]
    public string? Tenant { get; init; }
}

public class RescueCommand(IConfiguration configuration) : AsyncCommand<RescueSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, RescueSettings settings)
    {
        if (!Directory.Exists(settings.DataRoot))
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Data root '{Markup.Escape(settings.DataRoot)}' does not exist.");
            return 1;
        }

        string folder = OptionResolver.Resolve(settings.Folder, "Folder", configuration, "output folder path");
        string tenant = settings.Tenant;

        // The command-line tenant takes precedence, and the configured tenant only fills in when
        // none was given. With neither set, the filter is off.
        if (string.IsNullOrEmpty(tenant))
        {
            string? configTenant = configuration["Defaults:Tenant"];
            if (!string.IsNullOrEmpty(configTenant))
            {
                tenant = configTenant;
            }
        }

        Directory.CreateDirectory(folder);

        if (!string.IsNullOrEmpty(tenant))
        {
            AnsiConsole.MarkupLine($"[yellow]Note:[/] --tenant filter will match on .gfi path content starting with '{Markup.Escape(tenant)}'.");
        }

        // All sidecars are collected up front so the progress bar knows its total.
        string[] gfiFiles = Directory.EnumerateFiles(settings.DataRoot, "*.gfi", SearchOption.AllDirectories).ToArray();

        if (gfiFiles.Length == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No .gfi sidecar files found.[/]");
            return 0;
        }

        int recovered = 0;
        int errors = 0;
        int skipped = 0;

        await AnsiConsole.Progress()
            .AutoClear(false)
            .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new RemainingTimeColumn())
            .StartAsync(async ctx =>
            {
                ProgressTask task = ctx.AddTask("[bold]Recovering files[/]", maxValue: gfiFiles.Length);

                foreach (string gfiFile in gfiFiles)
                {
                    try
                    {
                        // Surrounding whitespace, such as a trailing newline, is trimmed before
                        // the path is used.
                        string relativePath = (await File.ReadAllTextAsync(gfiFile)).Trim();

                        if (string.IsNullOrEmpty(relativePath))
                        {
                            errors++;
                            task.Increment(1);
                            // Early exits increment progress themselves, because continue skips
                            // the shared increment at the end of the loop.
                            continue;
                        }

                        // Compares only the first slash-separated segment, ignoring case. With
                        // tenant "acme", "ACME/trip/a.jpg" is kept and "other/a.jpg" is skipped.
                        if (!string.IsNullOrEmpty(tenant) && !string.Equals(relativePath.Split('/')[0], tenant, StringComparison.OrdinalIgnoreCase))
                        {
                            skipped++;
                            task.Increment(1);
                            continue;
                        }

                        string? directory = Path.GetDirectoryName(gfiFile);
                        string baseNameWithoutGfi = Path.GetFileNameWithoutExtension(gfiFile);
                        // Searches the sidecar's directory for files with the same base name and
                        // any extension, dropping the sidecar itself and any name ending in
                        // _thumb, _cover or _full. The first remaining match is taken as the
                        // original.
                        string? originalFile = Directory.GetFiles(directory!, baseNameWithoutGfi + ".*")
                            .FirstOrDefault(f => !f.EndsWith(".gfi", StringComparison.OrdinalIgnoreCase)
                                && !Path.GetFileNameWithoutExtension(f).EndsWith("_thumb")
                                && !Path.GetFileNameWithoutExtension(f).EndsWith("_cover")
                                && !Path.GetFileNameWithoutExtension(f).EndsWith("_full"));

                        if (originalFile is null)
                        {
                            errors++;
                            task.Increment(1);
                            continue;
                        }

                        // Forward slashes in the stored path become the platform separator, and
                        // missing directories are created so the original structure is rebuilt.
                        string destinationPath = Path.Combine(folder, relativePath.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

                        // An existing destination is overwritten, so rerunning into the same
                        // folder replaces earlier copies.
                        File.Copy(originalFile, destinationPath, overwrite: true);

                        recovered++;
                    }
                    catch
                    {
                        // Any failure while reading, searching or copying counts as an error and
                        // the loop moves on. The increment below still runs.
                        errors++;
                    }

                    task.Increment(1);
                }
            });

        Table table = new Table().Border(TableBorder.Rounded)
            .AddColumn("Metric").AddColumn("Count");
        table.AddRow("Recovered", $"[green]{recovered}[/]");
        table.AddRow("Skipped", $"[yellow]{skipped}[/]");
        table.AddRow("Errors", errors > 0 ? $"[red]{errors}[/]" : $"{errors}");
        table.AddRow("Total .gfi files", $"{gfiFiles.Length}");

        AnsiConsole.Write(table);

        // Fails only when nothing was recovered and at least one error occurred. For example, 3
        // errors with 0 recovered gives 1, while 3 errors with 1 recovered gives 0.
        return errors > 0 && recovered == 0 ? 1 : 0;
    }
}

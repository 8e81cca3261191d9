/*
 * Prints a sync plan and its closing summary to the console with Spectre markup. RenderPlan writes
 * a header with the mode and action count, warnings for active options, then one coloured line per
 * action. RenderSummary joins the non-zero counts with errors, data size and duration. Both use
 * the binary-unit byte formatter, which is also exposed publicly.
 */
using PhotoGallery.Cli.Sync;
using Spectre.Console;

namespace PhotoGallery.Cli.Output;

public class SyncRenderer
{
    public void RenderPlan(SyncPlan plan, SyncOptions options)
    {
        // Any mode other than Server is shown as client.
        string mode = options.Mode == SyncMode.Server ? "server (push)" : "client (pull)";
        AnsiConsole.MarkupLine($"[bold]Sync plan[/] — mode: [cyan]{mode}[/], actions: [cyan]{plan.Actions.Count}[/]");

        if (options.NoDelete)
            AnsiConsole.MarkupLine("[yellow]--nodelete is active: delete operations will be skipped[/]");

        if (options.FoldersOnly)
            AnsiConsole.MarkupLine("[yellow]--nofiles is active: only folder/album structure will be synced[/]");

        // An empty plan stops after the header and warnings.
        if (plan.Actions.Count == 0)
            return;

        AnsiConsole.WriteLine();

        // Both delete types share one label; an unknown type falls back to its enum name in white.
        foreach (SyncAction action in plan.Actions)
        {
            (string label, string color) = action.Type switch
            {
                SyncActionType.CreateFolder => ("+ folder", "blue"),
                SyncActionType.CreateAlbum => ("+ album", "blue"),
                SyncActionType.UploadFile => ("upload", "green"),
                SyncActionType.DownloadFile => ("download", "cyan"),
                SyncActionType.DeleteFile => ("delete", "red"),
                SyncActionType.DeleteContainer => ("delete", "red"),
                _ => (action.Type.ToString(), "white"),
            };

            string pathDisplay = action.Filename != null ? $"{action.Path}/{action.Filename}" : action.Path;
            // SizeBytes is nullable: null compares false with 0, so null and zero sizes print
            // nothing, and .Value is read only when a size is set.
            string sizeStr = action.SizeBytes > 0 ? $" ({formatBytes(action.SizeBytes.Value)})" : "";
            // The path is escaped so that brackets in names are not read as markup.
            AnsiConsole.MarkupLine($"[{color}]{label}[/] {Markup.Escape(pathDisplay)}[dim]{sizeStr}[/]");
        }

        AnsiConsole.WriteLine();
    }

    public void RenderSummary(SyncPlan plan, int errors, long bytesTransferred, TimeSpan duration)
    {
        List<string> parts = [];

        if (plan.UploadFileCount > 0)
            parts.Add($"[green]Uploaded: {plan.UploadFileCount}[/]");
        if (plan.DownloadFileCount > 0)
            parts.Add($"[cyan]Downloaded: {plan.DownloadFileCount}[/]");
        if (plan.CreateFolderCount + plan.CreateAlbumCount > 0)
            parts.Add($"[blue]Created: {plan.CreateFolderCount + plan.CreateAlbumCount}[/]");
        if (plan.DeleteFileCount + plan.DeleteContainerCount > 0)
            parts.Add($"[red]Deleted: {plan.DeleteFileCount + plan.DeleteContainerCount}[/]");

        // The error count always appears, even when it is zero.
        parts.Add(errors > 0 ? $"[red]Errors: {errors}[/]" : "[green]Errors: 0[/]");
        parts.Add($"[dim]Data: {formatBytes(bytesTransferred)}[/]");
        parts.Add($"[dim]Duration: {duration.TotalSeconds:F1}s[/]");

        AnsiConsole.MarkupLine("[bold]Summary:[/] " + string.Join("[dim], [/]", parts));
    }

    public static string FormatBytes(long bytes) => formatBytes(bytes);

    private static string formatBytes(long bytes)
    {
        // Example: 1536 gives 1.5 KB and 5242880 gives 5.0 MB; the decimal separator follows the
        // current culture.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }
}

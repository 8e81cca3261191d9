/*
 * Runs the shared sync routine in client mode, where the local folder is the destination for
 * gallery content.
 */
using Microsoft.Extensions.Configuration;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Sync;

namespace PhotoGallery.Cli.Commands;

public class PullCommand(IConfiguration configuration) : AsyncCommand<SyncSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, SyncSettings settings)
    {
        return await SyncExecutor.RunAsync(SyncMode.Client, settings, configuration);
    }
}

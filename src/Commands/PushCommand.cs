/*
 * Runs the shared sync routine in server mode, where the local folder is the source sent to the
 * gallery.
 */
using Microsoft.Extensions.Configuration;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Sync;

namespace PhotoGallery.Cli.Commands;

public class PushCommand(IConfiguration configuration) : AsyncCommand<SyncSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, SyncSettings settings)
    {
        return await SyncExecutor.RunAsync(SyncMode.Server, settings, configuration);
    }
}

/*
 * Positional record carrying the sync mode, flags and filters for planning.
 */
namespace PhotoGallery.Cli.Sync;

public record SyncOptions(
    SyncMode Mode,
    bool FoldersOnly,
    bool NoDelete,
    bool UseEmptyFolders,
    string[] Filters);

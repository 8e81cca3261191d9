/*
 * Immutable record of one sync step's outcome: action type, location, bytes and an error flag.
 */
namespace PhotoGallery.Cli.Sync;

public record SyncProgressEvent(
    SyncActionType Type,
    string Path,
    string Filename,
    long Bytes,
    bool IsError);

/*
 * Declares the kinds of sync operation, a record describing one operation's target, and a record
 * holding a local file's name, size and path.
 */
namespace PhotoGallery.Cli.Sync;

public enum SyncActionType
{
    CreateFolder,
    CreateAlbum,
    UploadFile,
    DownloadFile,
    DeleteFile,
    DeleteContainer
}

public record SyncAction(
    SyncActionType Type,
    string? Path,
    string Filename,
    long? SizeBytes,
    string? ContentType,
    string? LocalFullPath);

public record LocalFileInfo(string Filename, long SizeBytes, string FullPath);

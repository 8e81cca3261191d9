/*
 * Collects the ordered sync actions built by the planner and derives summary counts and byte
 * totals from them, rescanning the list each time a property is read.
 */
namespace PhotoGallery.Cli.Sync;

public class SyncPlan
{
    public List<SyncAction> Actions { get; } = [];

    public int CreateFolderCount => Actions.Count(a => a.Type == SyncActionType.CreateFolder);
    public int CreateAlbumCount => Actions.Count(a => a.Type == SyncActionType.CreateAlbum);
    public int UploadFileCount => Actions.Count(a => a.Type == SyncActionType.UploadFile);
    public int DownloadFileCount => Actions.Count(a => a.Type == SyncActionType.DownloadFile);
    public int DeleteFileCount => Actions.Count(a => a.Type == SyncActionType.DeleteFile);
    public int DeleteContainerCount => Actions.Count(a => a.Type == SyncActionType.DeleteContainer);
    /// <summary>
    /// Sums every sized action, deletes included.
    /// </summary>
    public long TotalTransferBytes => Actions
        .Where(a => a.SizeBytes.HasValue)
        .Sum(a => a.SizeBytes!.Value);
}

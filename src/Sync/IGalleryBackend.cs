namespace PhotoGallery.Cli.Sync;

/// <summary>
/// A gallery reached either over the REST API or directly; every path is under the tenant.
/// </summary>
public interface IGalleryBackend
{
    Task<GallerySnapshot> GetSnapshotAsync(string tenantSlug, CancellationToken cancellationToken = default);

    Task CreateFolderAsync(string tenantSlug, string path, string name, CancellationToken cancellationToken = default);

    Task CreateAlbumAsync(string tenantSlug, string path, string name, CancellationToken cancellationToken = default);

    Task DeleteContainerAsync(string tenantSlug, string path, CancellationToken cancellationToken = default);

    Task UploadFileAsync(string tenantSlug, string path, Stream content, long sizeBytes, string contentType, CancellationToken cancellationToken = default);

    Task<Stream> DownloadFileAsync(string tenantSlug, string path, CancellationToken cancellationToken = default);

    Task DeleteFileAsync(string tenantSlug, string path, CancellationToken cancellationToken = default);
}

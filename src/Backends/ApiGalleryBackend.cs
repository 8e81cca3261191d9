/*
 * Adapts the sync engine's backend interface to the REST client by forwarding each operation to
 * GalleryApiClient. Every path-based call first joins the tenant slug and the gallery path with a
 * slash, so the client always receives one tenant-qualified path. Folders and albums share one
 * create call and differ only in the type string passed along.
 */
using PhotoGallery.Cli.Api;
using PhotoGallery.Cli.Sync;

namespace PhotoGallery.Cli.Backends;

public class ApiGalleryBackend(GalleryApiClient apiClient) : IGalleryBackend
{
    /// <summary>
    /// Only this call passes the tenant slug on its own, without a path.
    /// </summary>
    public Task<GallerySnapshot> GetSnapshotAsync(
        string tenantSlug,
        CancellationToken cancellationToken = default)
    {
        return apiClient.GetSnapshotAsync(tenantSlug, cancellationToken);
    }

    public Task CreateFolderAsync(
        string tenantSlug,
        string path,
        string name,
        CancellationToken cancellationToken = default)
    {
        // For tenant "acme" and path "family/trip" the folder is created under "acme/family/trip".
        // An empty path yields "acme/".
        return apiClient.CreateContainerAsync($"{tenantSlug}/{path}", name, "folder", cancellationToken);
    }

    public Task CreateAlbumAsync(
        string tenantSlug,
        string path,
        string name,
        CancellationToken cancellationToken = default)
    {
        return apiClient.CreateContainerAsync($"{tenantSlug}/{path}", name, "album", cancellationToken);
    }

    public Task DeleteContainerAsync(
        string tenantSlug,
        string path,
        CancellationToken cancellationToken = default)
    {
        return apiClient.DeleteContainerAsync($"{tenantSlug}/{path}", cancellationToken);
    }

    public Task UploadFileAsync(
        string tenantSlug,
        string path,
        Stream content,
        long sizeBytes,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        return apiClient.UploadFileAsync(
            $"{tenantSlug}/{path}", content, sizeBytes, contentType, cancellationToken);
    }

    public Task<Stream> DownloadFileAsync(
        string tenantSlug,
        string path,
        CancellationToken cancellationToken = default)
    {
        return apiClient.DownloadFileAsync($"{tenantSlug}/{path}", cancellationToken);
    }

    public Task DeleteFileAsync(
        string tenantSlug,
        string path,
        CancellationToken cancellationToken = default)
    {
        return apiClient.DeleteFileAsync($"{tenantSlug}/{path}", cancellationToken);
    }
}

/*
 * Carries out gallery operations by calling the tenant, container, media and storage services
 * in-process. Each public method opens its own DI scope and looks up the tenant by slug. It then
 * turns a slash-separated path into a container through resolveParent or resolveContainer, and
 * calls the one service that does the work. Failed service results are unwrapped with TryGet and
 * rethrown as InvalidOperationException naming the path. GetSnapshotAsync walks the container tree
 * down from the tenant's root to build a GallerySnapshot of folders, albums and album files.
 */
using Microsoft.Extensions.DependencyInjection;
using PhotoGallery.Domain;
using PhotoGallery.Services.Container;
using PhotoGallery.Services.Media;
using PhotoGallery.Services.Tenant;
using PhotoGallery.Cli.Sync;
using PhotoGallery.Parameters;
using PhotoGallery.Queries;

namespace PhotoGallery.Cli.Backends;

/// <summary>
/// Gallery backend that talks directly to the database and media storage via DI services.
/// </summary>
public class DirectGalleryBackend : IGalleryBackend
{
    /// <summary>
    /// Root provider. Services are never resolved from it directly, only from a scope that each
    /// public method creates and disposes before returning.
    /// </summary>
    private readonly IServiceProvider _services;

    public DirectGalleryBackend(IServiceProvider services)
    {
        _services = services;
    }

    public async Task<GallerySnapshot> GetSnapshotAsync(string tenantSlug, CancellationToken cancellationToken = default)
    {
        // The whole tree walk runs inside this one scope, so every container and file query of a
        // snapshot shares the same scoped service instances.
        using var scope = _services.CreateScope();
        var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();
        var getAlbumFiles = scope.ServiceProvider.GetRequiredService<IGetAlbumFiles>();

        var tenantResult = await tenantService.GetBySlugAsync(tenantSlug, cancellationToken);
        if (!tenantResult.TryGet(out var tenant))
            throw new InvalidOperationException($"Tenant '{tenantSlug}' not found.");

        // The root node's path is the tenant slug, so every descendant path is prefixed with it.
        // For example, tenant "demo" with a child slug "trips" gives the child path "demo/trips".
        var root = await buildNodeRecursive(containerService, getAlbumFiles, tenant.ContainerId, tenantSlug, tenant.ContainerName, cancellationToken);

        return new GallerySnapshot(root);
    }

    public async Task CreateFolderAsync(string tenantSlug, string path, string name, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        // The path's last segment is dropped to find the parent. For "trips/summer" the parent is
        // the container at "trips"; a one-segment or empty path puts the new folder directly under
        // the tenant root.
        var (tenant, parentId) = await resolveParent(scope, tenantSlug, path, cancellationToken);
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();

        // The folder's display name and slug both come from name, not from the path. For example,
        // "Summer Trip" gets the slug "summer-trip".
        var slug = toSlug(name);
        var result = await containerService.CreateFolderAsync(parentId, name, slug, cancellationToken: cancellationToken);
        if (!result.TryGet(out _))
            throw new InvalidOperationException($"Failed to create folder at '{path}'.");
    }

    public async Task CreateAlbumAsync(string tenantSlug, string path, string name, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        // Parent resolution follows the same rules as CreateFolderAsync; only the container
        // service call differs.
        var (tenant, parentId) = await resolveParent(scope, tenantSlug, path, cancellationToken);
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();

        var slug = toSlug(name);
        var result = await containerService.CreateAlbumAsync(parentId, name, slug, cancellationToken: cancellationToken);
        if (!result.TryGet(out _))
            throw new InvalidOperationException($"Failed to create album at '{path}'.");
    }

    public async Task DeleteContainerAsync(string tenantSlug, string path, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        // An empty path resolves to the tenant itself, so its root container id is what gets
        // passed to DeleteContainerAsync.
        var container = await resolveContainer(scope, tenantSlug, path, cancellationToken);
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();

        var result = await containerService.DeleteContainerAsync(container.ContainerId, cancellationToken);
        if (!result.TryGet(out _))
            throw new InvalidOperationException($"Failed to delete container at '{path}'.");
    }

    public async Task UploadFileAsync(string tenantSlug, string path, Stream content, long sizeBytes, string contentType, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();

        // RemoveEmptyEntries ignores stray slashes, so "/trips//beach.jpg/" yields ["trips",
        // "beach.jpg"]: filename "beach.jpg", container path "trips". An empty path leaves no
        // segments, and the index on the next line throws IndexOutOfRangeException before any
        // lookup.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var filename = segments[^1];
        var containerPath = string.Join("/", segments[..^1]);

        // A bare filename such as "beach.jpg" leaves an empty container path, so the upload lands
        // in the tenant root container.
        var container = await resolveContainer(scope, tenantSlug, containerPath, cancellationToken);
        var mediaService = scope.ServiceProvider.GetRequiredService<IMediaService>();

        // getTenantId repeats the tenant lookup inside this scope. The path's last segment is
        // passed both as the internal filename and as the display filename.
        var result = await mediaService.UploadFileAsync(
            tenantId: await getTenantId(scope, tenantSlug, cancellationToken),
            containerId: container.ContainerId,
            internalFilename: filename,
            contentType: contentType,
            filename: filename,
            sizeInBytes: sizeBytes,
            fileStream: content,
            cancellationToken: cancellationToken);

        if (!result.TryGet(out _))
            throw new InvalidOperationException($"Failed to upload file '{path}'.");
    }

    /// <summary>
    /// The returned stream belongs to the caller, who must dispose it. The scope is disposed as
    /// soon as this method returns, before the stream is read.
    /// </summary>
    public async Task<Stream> DownloadFileAsync(string tenantSlug, string path, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();

        // Splits the path into container path and filename the same way UploadFileAsync does,
        // including the exception on an empty path.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var filename = segments[^1];
        var containerPath = string.Join("/", segments[..^1]);

        var container = await resolveContainer(scope, tenantSlug, containerPath, cancellationToken);
        var getFile = scope.ServiceProvider.GetRequiredService<IGetFileByAlbumAndFilename>();
        var fileStorageService = scope.ServiceProvider.GetRequiredService<IFileStorageService>();

        // The file is matched by its container id and the exact filename segment. A null result
        // means no match in that container.
        var file = await getFile.ExecuteAsync(new GetFileByAlbumAndFilenameParameters(
            container.ContainerId, filename), cancellationToken);

        if (file is null)
            throw new InvalidOperationException($"File '{path}' not found.");

        var tenantId = await getTenantId(scope, tenantSlug, cancellationToken);
        return fileStorageService.OpenFileRead(tenantId, file.FileId, file.FileExtension);
    }

    public async Task DeleteFileAsync(string tenantSlug, string path, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var filename = segments[^1];
        var containerPath = string.Join("/", segments[..^1]);

        var container = await resolveContainer(scope, tenantSlug, containerPath, cancellationToken);
        var getFile = scope.ServiceProvider.GetRequiredService<IGetFileByAlbumAndFilename>();
        var mediaService = scope.ServiceProvider.GetRequiredService<IMediaService>();

        // Same filename lookup as DownloadFileAsync. Deletion goes through the media service by
        // file id instead of touching storage directly.
        var file = await getFile.ExecuteAsync(new GetFileByAlbumAndFilenameParameters(
            container.ContainerId, filename), cancellationToken);

        if (file is null)
            throw new InvalidOperationException($"File '{path}' not found.");

        var tenantId = await getTenantId(scope, tenantSlug, cancellationToken);
        var result = await mediaService.DeleteFileAsync(tenantId, file.FileId, cancellationToken);
        if (!result.TryGet(out _))
            throw new InvalidOperationException($"Failed to delete file '{path}'.");
    }

    /// <summary>
    /// Builds one folder node and recurses into each non-album child, so recursion depth equals
    /// folder nesting depth. Children are fetched one after another, not in parallel.
    /// </summary>
    private async Task<GalleryNode> buildNodeRecursive(
        IContainerService containerService,
        IGetAlbumFiles getAlbumFiles,
        Guid containerId,
        string path,
        string name,
        CancellationToken cancellationToken)
    {
        var childrenResult = await containerService.GetChildrenAsync(containerId, cancellationToken);
        // A failed children lookup aborts the snapshot, since an empty node would make the sync
        // recreate or delete what the container holds.
        if (!childrenResult.TryGet(out var children))
            throw new InvalidOperationException($"Failed to list the children of '{path}'.");

        var childNodes = new List<GalleryNode>();
        var files = new List<GalleryFileInfo>();

        foreach (var child in children)
        {
            // For a non-empty parent path "demo/trips" and slug "summer", the child path is
            // "demo/trips/summer". An empty parent path uses the slug alone.
            var childPath = string.IsNullOrEmpty(path) ? child.ContainerSlug : $"{path}/{child.ContainerSlug}";

            // Albums are leaves: their files are listed and their children array stays empty.
            // Containers below an album are never visited.
            if (child is Album album)
            {
                var albumFiles = await getAlbumFiles.ExecuteAsync(new GetAlbumFilesParameters(album.ContainerId), cancellationToken);
                // Only the original filename, size and content type reach the snapshot; file ids
                // stay in the database.
                var fileInfos = albumFiles.Select(f => new GalleryFileInfo(f.OriginalFilename, f.SizeBytes, f.ContentType)).ToList();
                childNodes.Add(new GalleryNode(childPath, "album", album.ContainerSlug, album.ContainerName, fileInfos, Array.Empty<GalleryNode>()));
            }
            else
            {
                var childNode = await buildNodeRecursive(containerService, getAlbumFiles, child.ContainerId, childPath, child.ContainerName, cancellationToken);
                childNodes.Add(childNode);
            }
        }

        // Folder nodes never carry files, because the files list is never filled. Path.GetFileName
        // takes the last path segment, so "demo/trips" gives "trips", and the root gives the
        // tenant slug.
        return new GalleryNode(path, "folder", Path.GetFileName(path), name, files, childNodes);
    }

    /// <summary>
    /// Returns the tenant and the id of the container that will hold a new item named by path. All
    /// path segments except the last are resolved relative to the tenant's root container.
    /// </summary>
    private async Task<(Tenant Tenant, Guid ParentId)> resolveParent(IServiceScope scope, string tenantSlug, string path, CancellationToken cancellationToken)
    {
        var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();

        var tenantResult = await tenantService.GetBySlugAsync(tenantSlug, cancellationToken);
        if (!tenantResult.TryGet(out var tenant))
            throw new InvalidOperationException($"Tenant '{tenantSlug}' not found.");

        var parentId = tenant.ContainerId;

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 1)
        {
            var parentPath = string.Join("/", segments[..^1]);
            // The segment array is passed as a whole, and the service resolves it from the tenant
            // root. parentPath is used only in the error message.
            var parentResult = await containerService.ResolvePathAsync(tenant.ContainerId, segments[..^1], cancellationToken);
            if (!parentResult.TryGet(out var parent))
                throw new InvalidOperationException($"Parent path '{parentPath}' not found.");
            parentId = parent.ContainerId;
        }

        return (tenant, parentId);
    }

    /// <summary>
    /// Resolves every path segment relative to the tenant's root container. The tenant object
    /// itself serves as the container for an empty path.
    /// </summary>
    private async Task<Container> resolveContainer(IServiceScope scope, string tenantSlug, string path, CancellationToken cancellationToken)
    {
        var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();
        var containerService = scope.ServiceProvider.GetRequiredService<IContainerService>();

        var tenantResult = await tenantService.GetBySlugAsync(tenantSlug, cancellationToken);
        if (!tenantResult.TryGet(out var tenant))
            throw new InvalidOperationException($"Tenant '{tenantSlug}' not found.");

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Returning the tenant as a Container makes "", "/" and "//" all mean the tenant root.
        if (segments.Length == 0)
            return tenant;

        var containerResult = await containerService.ResolvePathAsync(tenant.ContainerId, segments, cancellationToken);
        if (!containerResult.TryGet(out var container))
            throw new InvalidOperationException($"Container at '{path}' not found.");

        return container;
    }

    /// <summary>
    /// The tenant's ContainerId is the value the media and storage calls receive as the tenant id.
    /// </summary>
    private async Task<Guid> getTenantId(IServiceScope scope, string tenantSlug, CancellationToken cancellationToken)
    {
        var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();
        var tenantResult = await tenantService.GetBySlugAsync(tenantSlug, cancellationToken);
        if (!tenantResult.TryGet(out var tenant))
            throw new InvalidOperationException($"Tenant '{tenantSlug}' not found.");
        return tenant.ContainerId;
    }

    private static string toSlug(string text)
    {
        // Only lowercases and maps spaces and underscores to hyphens; other characters pass
        // through. For example, "My Summer_Trip" becomes "my-summer-trip", "a  b" becomes "a--b",
        // and "Café!" becomes "café!".
        return text.ToLowerInvariant().Replace(' ', '-').Replace('_', '-');
    }
}

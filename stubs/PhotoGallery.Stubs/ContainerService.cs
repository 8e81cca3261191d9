// Stand-in for the gallery's PhotoGallery.Services.Container library.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Data;
using PhotoGallery.Domain;
using PhotoGallery.Services.DateTimeProvider;
using PhotoGallery.Services.Media;

namespace PhotoGallery.Services.Container;

public interface IContainerService
{
    Task<Result<IReadOnlyList<Domain.Container>>> GetChildrenAsync(Guid containerId, CancellationToken cancellationToken = default);

    Task<Result<Folder>> CreateFolderAsync(Guid parentId, string name, string slug, Guid? ownerLoginId = null, CancellationToken cancellationToken = default);

    Task<Result<Album>> CreateAlbumAsync(Guid parentId, string name, string slug, Guid? ownerLoginId = null, CancellationToken cancellationToken = default);

    Task<Result<bool>> DeleteContainerAsync(Guid containerId, CancellationToken cancellationToken = default);

    Task<Result<Domain.Container>> ResolvePathAsync(Guid rootId, IEnumerable<string> slugs, CancellationToken cancellationToken = default);
}

public class ContainerService(PhotoGalleryDbContext db, IMediaService mediaService, ICurrentDateTimeProvider clock) : IContainerService
{
    public async Task<Result<IReadOnlyList<Domain.Container>>> GetChildrenAsync(Guid containerId, CancellationToken cancellationToken = default)
    {
        var children = await db.Containers.Where(c => c.ParentId == containerId)
            .OrderBy(c => c.ContainerSlug).ToListAsync(cancellationToken);
        return Result<IReadOnlyList<Domain.Container>>.Success(children);
    }

    public Task<Result<Folder>> CreateFolderAsync(Guid parentId, string name, string slug, Guid? ownerLoginId = null, CancellationToken cancellationToken = default)
        => createAsync(new Folder(), parentId, name, slug, ownerLoginId, cancellationToken);

    public Task<Result<Album>> CreateAlbumAsync(Guid parentId, string name, string slug, Guid? ownerLoginId = null, CancellationToken cancellationToken = default)
        => createAsync(new Album(), parentId, name, slug, ownerLoginId, cancellationToken);

    /// <summary>
    /// Removes the container, everything under it and the blobs of every file on the way.
    /// </summary>
    public async Task<Result<bool>> DeleteContainerAsync(Guid containerId, CancellationToken cancellationToken = default)
    {
        var container = await db.Containers.FirstOrDefaultAsync(c => c.ContainerId == containerId, cancellationToken);
        if (container is null)
            return Result<bool>.Failure("Container not found.");

        foreach (var child in await db.Containers.Where(c => c.ParentId == containerId).ToListAsync(cancellationToken))
        {
            var childResult = await DeleteContainerAsync(child.ContainerId, cancellationToken);
            if (!childResult.TryGet(out _))
                return childResult;
        }

        foreach (var file in await db.Files.Where(f => f.ContainerId == containerId).ToListAsync(cancellationToken))
        {
            var fileResult = await mediaService.DeleteFileAsync(file.TenantId, file.FileId, cancellationToken);
            if (!fileResult.TryGet(out _))
                return fileResult;
        }

        await db.Containers.Where(c => c.ContainerId == containerId).ExecuteDeleteAsync(cancellationToken);
        return Result<bool>.Success(true);
    }

    /// <summary>
    /// Walks the slugs down from the root container; an empty list gives the root itself.
    /// </summary>
    public async Task<Result<Domain.Container>> ResolvePathAsync(Guid rootId, IEnumerable<string> slugs, CancellationToken cancellationToken = default)
    {
        var current = await db.Containers.FirstOrDefaultAsync(c => c.ContainerId == rootId, cancellationToken);
        foreach (var slug in slugs)
        {
            if (current is null)
                break;
            var parentId = current.ContainerId;
            current = await db.Containers.FirstOrDefaultAsync(c => c.ParentId == parentId && c.ContainerSlug == slug, cancellationToken);
        }

        return current is null
            ? Result<Domain.Container>.Failure("Path not found.")
            : Result<Domain.Container>.Success(current);
    }

    private async Task<Result<T>> createAsync<T>(T container, Guid parentId, string name, string slug, Guid? ownerLoginId, CancellationToken cancellationToken)
        where T : Domain.Container
    {
        if (await db.Containers.AnyAsync(c => c.ParentId == parentId && c.ContainerSlug == slug, cancellationToken))
            return Result<T>.Failure($"A container '{slug}' already exists there.");
        if (!await db.Containers.AnyAsync(c => c.ContainerId == parentId && !(c is Album), cancellationToken))
            return Result<T>.Failure("Parent container not found or is an album.");

        container.ContainerId = Guid.NewGuid();
        container.ParentId = parentId;
        container.ContainerName = name;
        container.ContainerSlug = slug;
        container.CreatedAt = clock.UtcNow;
        container.OwnerLoginId = ownerLoginId;
        db.Containers.Add(container);
        await db.SaveChangesAsync(cancellationToken);
        return Result<T>.Success(container);
    }
}

// Stand-in for the gallery's PhotoGallery.Services.Media library: uploads and deletes of media
// files, and the storage and thumbnail contracts that photoq implements.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Data;
using PhotoGallery.Domain;
using PhotoGallery.Services.DateTimeProvider;

namespace PhotoGallery.Services.Media;

public interface IFileStorageService
{
    Task SaveFileAsync(Guid tenantId, Guid fileId, string extension, Stream content, CancellationToken cancellationToken = default);

    Task DeleteFileAsync(Guid tenantId, Guid fileId, string extension, CancellationToken cancellationToken = default);

    Stream OpenFileRead(Guid tenantId, Guid fileId, string extension);

    string GetFilePath(Guid tenantId, Guid fileId, string extension);

    string GetThumbnailPath(Guid tenantId, Guid fileId, string extension);

    string GetCoverPath(Guid tenantId, Guid fileId, string extension);

    string GetFullPath(Guid tenantId, Guid fileId, string extension);

    Task SaveGfiAsync(Guid tenantId, Guid fileId, string humanReadablePath, CancellationToken cancellationToken = default);

    Task UpdateGfiPathsAsync(Guid tenantId, IReadOnlyList<(Guid FileId, string HumanPath)> updates, CancellationToken cancellationToken = default);
}

public interface IImageProcessor
{
    Task CreateThumbnailsAsync(Guid tenantId, Guid fileId, string fileExtension, CancellationToken cancellationToken = default);
}

public interface IMediaService
{
    Task<Result<MediaFile>> UploadFileAsync(Guid tenantId, Guid containerId, string internalFilename, string contentType, string filename,
        long sizeInBytes, Stream fileStream, Guid? uploadedByLoginId = null, CancellationToken cancellationToken = default);

    Task<Result<bool>> DeleteFileAsync(Guid tenantId, Guid fileId, CancellationToken cancellationToken = default);
}

public class MediaService(
    PhotoGalleryDbContext db,
    IFileStorageService fileStorage,
    IImageProcessor imageProcessor,
    ICurrentDateTimeProvider clock) : IMediaService
{
    /// <summary>
    /// Stores the blob, its .gfi sidecar with the human-readable path and its thumbnails, then
    /// records the file. filename is the name shown in the album, and the blob keeps its extension;
    /// this stand-in keeps no separate internalFilename. A file of the same name in the album is
    /// replaced.
    /// </summary>
    public async Task<Result<MediaFile>> UploadFileAsync(Guid tenantId, Guid containerId, string internalFilename, string contentType, string filename,
        long sizeInBytes, Stream fileStream, Guid? uploadedByLoginId = null, CancellationToken cancellationToken = default)
    {
        if (!await db.Containers.OfType<Album>().AnyAsync(a => a.ContainerId == containerId, cancellationToken))
            return Result<MediaFile>.Failure("Files can only be uploaded to an album.");

        var existing = await db.Files.FirstOrDefaultAsync(f => f.ContainerId == containerId && f.OriginalFilename == filename, cancellationToken);
        if (existing is not null && !(await DeleteFileAsync(existing.TenantId, existing.FileId, cancellationToken)).TryGet(out _))
            return Result<MediaFile>.Failure($"Could not replace '{filename}'.");

        var file = new MediaFile
        {
            FileId = Guid.NewGuid(),
            TenantId = tenantId,
            ContainerId = containerId,
            OriginalFilename = filename,
            FileExtension = Path.GetExtension(filename),
            SizeBytes = sizeInBytes,
            ContentType = contentType,
            UploadedAt = clock.UtcNow,
            UploadedByLoginId = uploadedByLoginId
        };

        try
        {
            await fileStorage.SaveFileAsync(tenantId, file.FileId, file.FileExtension, fileStream, cancellationToken);
            await fileStorage.SaveGfiAsync(tenantId, file.FileId, await humanReadablePathAsync(containerId, filename, cancellationToken), cancellationToken);
            await imageProcessor.CreateThumbnailsAsync(tenantId, file.FileId, file.FileExtension, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await fileStorage.DeleteFileAsync(tenantId, file.FileId, file.FileExtension, cancellationToken);
            return Result<MediaFile>.Failure($"Could not store '{filename}': {ex.Message}");
        }

        db.Files.Add(file);
        await db.SaveChangesAsync(cancellationToken);
        return Result<MediaFile>.Success(file);
    }

    public async Task<Result<bool>> DeleteFileAsync(Guid tenantId, Guid fileId, CancellationToken cancellationToken = default)
    {
        var file = await db.Files.FirstOrDefaultAsync(f => f.FileId == fileId && f.TenantId == tenantId, cancellationToken);
        if (file is null)
            return Result<bool>.Failure("File not found.");

        await fileStorage.DeleteFileAsync(tenantId, fileId, file.FileExtension, cancellationToken);
        await db.Files.Where(f => f.FileId == fileId).ExecuteDeleteAsync(cancellationToken);
        return Result<bool>.Success(true);
    }

    /// <summary>
    /// "tenant-slug/folder/album/file.jpg": the slugs from the tenant down to the album.
    /// </summary>
    private async Task<string> humanReadablePathAsync(Guid containerId, string originalFilename, CancellationToken cancellationToken)
    {
        var segments = new List<string> { originalFilename };
        Guid? currentId = containerId;
        while (currentId is not null)
        {
            var container = await db.Containers.FirstAsync(c => c.ContainerId == currentId, cancellationToken);
            segments.Insert(0, container.ContainerSlug);
            currentId = container.ParentId;
        }

        return string.Join("/", segments);
    }
}

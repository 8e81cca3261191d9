// Stand-in for the gallery's PhotoGallery.Queries and PhotoGallery.Parameters libraries: the file
// look-ups photoq runs, and their registration.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Data;
using PhotoGallery.Domain;
using PhotoGallery.Parameters;
using PhotoGallery.Queries;

namespace PhotoGallery.Parameters
{
    public record GetAlbumFilesParameters(Guid AlbumId);

    public record GetFileByAlbumAndFilenameParameters(Guid AlbumId, string Filename);
}

namespace PhotoGallery.Queries
{
    public interface IGetAlbumFiles
    {
        Task<IReadOnlyList<MediaFile>> ExecuteAsync(GetAlbumFilesParameters parameters, CancellationToken cancellationToken = default);
    }

    public interface IGetFileByAlbumAndFilename
    {
        Task<MediaFile?> ExecuteAsync(GetFileByAlbumAndFilenameParameters parameters, CancellationToken cancellationToken = default);
    }

    public class GetAlbumFiles(PhotoGalleryDbContext db) : IGetAlbumFiles
    {
        public async Task<IReadOnlyList<MediaFile>> ExecuteAsync(GetAlbumFilesParameters parameters, CancellationToken cancellationToken = default)
            => await db.Files.Where(f => f.ContainerId == parameters.AlbumId).OrderBy(f => f.OriginalFilename).ToListAsync(cancellationToken);
    }

    public class GetFileByAlbumAndFilename(PhotoGalleryDbContext db) : IGetFileByAlbumAndFilename
    {
        public Task<MediaFile?> ExecuteAsync(GetFileByAlbumAndFilenameParameters parameters, CancellationToken cancellationToken = default)
            => db.Files.FirstOrDefaultAsync(f => f.ContainerId == parameters.AlbumId && f.OriginalFilename == parameters.Filename, cancellationToken);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class QueriesServiceCollectionExtensions
    {
        public static IServiceCollection AddQueriesAndCommands(this IServiceCollection services)
        {
            services.AddScoped<IGetAlbumFiles, GetAlbumFiles>();
            services.AddScoped<IGetFileByAlbumAndFilename, GetFileByAlbumAndFilename>();
            return services;
        }
    }
}

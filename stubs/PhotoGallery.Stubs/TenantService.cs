// Stand-in for the gallery's PhotoGallery.Services.Tenant library.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Data;
using PhotoGallery.Domain;
using PhotoGallery.Services.DateTimeProvider;

namespace PhotoGallery.Services.Tenant;

public interface ITenantService
{
    Task<Result<Domain.Tenant>> GetBySlugAsync(string slug, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Domain.Tenant>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<Result<Domain.Tenant>> CreateAsync(string slug, string name, CancellationToken cancellationToken = default);
}

public class TenantService(PhotoGalleryDbContext db, ICurrentDateTimeProvider clock) : ITenantService
{
    public async Task<Result<Domain.Tenant>> GetBySlugAsync(string slug, CancellationToken cancellationToken = default)
    {
        var tenant = await db.Containers.OfType<Domain.Tenant>()
            .FirstOrDefaultAsync(t => t.ContainerSlug == slug, cancellationToken);
        return tenant is null
            ? Result<Domain.Tenant>.Failure($"Tenant '{slug}' not found.")
            : Result<Domain.Tenant>.Success(tenant);
    }

    public async Task<IReadOnlyList<Domain.Tenant>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await db.Containers.OfType<Domain.Tenant>().OrderBy(t => t.ContainerSlug).ToListAsync(cancellationToken);
    }

    public async Task<Result<Domain.Tenant>> CreateAsync(string slug, string name, CancellationToken cancellationToken = default)
    {
        if ((await GetBySlugAsync(slug, cancellationToken)).TryGet(out _))
            return Result<Domain.Tenant>.Failure($"Tenant '{slug}' already exists.");

        var tenant = new Domain.Tenant
        {
            ContainerId = Guid.NewGuid(),
            ContainerSlug = slug,
            ContainerName = name,
            CreatedAt = clock.UtcNow
        };
        db.Containers.Add(tenant);
        await db.SaveChangesAsync(cancellationToken);
        return Result<Domain.Tenant>.Success(tenant);
    }
}

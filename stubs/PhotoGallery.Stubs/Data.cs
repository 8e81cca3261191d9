// Stand-in for the gallery's PhotoGallery.Data library: the EF Core context on PostgreSQL.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Domain;

namespace PhotoGallery.Data;

public class PhotoGalleryDbContext(DbContextOptions<PhotoGalleryDbContext> options) : DbContext(options)
{
    public DbSet<Container> Containers => Set<Container>();
    public DbSet<MediaFile> Files => Set<MediaFile>();
    public DbSet<Account> Accounts => Set<Account>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Container>(e =>
        {
            e.HasKey(c => c.ContainerId);
            e.HasIndex(c => new { c.ParentId, c.ContainerSlug }).IsUnique();
            e.HasDiscriminator<string>("ContainerType")
                .HasValue<Tenant>("tenant")
                .HasValue<Folder>("folder")
                .HasValue<Album>("album");
        });
        modelBuilder.Entity<MediaFile>(e =>
        {
            e.HasKey(f => f.FileId);
            e.HasIndex(f => new { f.ContainerId, f.OriginalFilename }).IsUnique();
        });
        modelBuilder.Entity<Account>(e =>
        {
            e.HasKey(a => a.LoginId);
            e.HasIndex(a => a.LoginName).IsUnique();
        });
    }
}

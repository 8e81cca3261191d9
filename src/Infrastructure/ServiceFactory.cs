/*
 * Registers the database context, the query and command handlers and the gallery services in one
 * collection for the CLI. Disk-backed storage and image processing are added only when a data root
 * is given, and both use that same root.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PhotoGallery.Cli.Services;
using PhotoGallery.Data;
using PhotoGallery.Services.Account;
using PhotoGallery.Services.Container;
using PhotoGallery.Services.DateTimeProvider;
using PhotoGallery.Services.Media;
using PhotoGallery.Services.Tenant;

namespace PhotoGallery.Cli.Infrastructure;

public static class ServiceFactory
{
    public static IServiceCollection AddGalleryServices(this IServiceCollection services, string connectionString, string? dataRoot)
    {
        services.AddDbContext<PhotoGalleryDbContext>(options =>
        {
            // No-tracking queries return entities the context does not watch, so changes made to
            // them are not saved unless they are attached again.
            options.UseNpgsql(connectionString)
                .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
        });

        // Enumerating the types loads the data assembly before the handlers are registered; the
        // array itself is discarded.
        _ = typeof(PhotoGalleryDbContext).Assembly.GetTypes();
        services.AddQueriesAndCommands();

        services.AddScoped<IPasswordHasher, PasswordHasher>();
        services.AddScoped<IAccountService, AccountService>();
        services.AddScoped<ITenantService, TenantService>();
        services.AddScoped<IContainerService, ContainerService>();
        services.AddScoped<IMediaService, MediaService>();
        services.AddSingleton<ICurrentDateTimeProvider, CurrentDateTimeProvider>();

        // Without a data root, IFileStorageService and IImageProcessor have no registration at
        // all.
        if (dataRoot is not null)
        {
            services.AddSingleton<IFileStorageService>(new CliFileStorageService(dataRoot));
            services.AddSingleton<IImageProcessor>(new CliImageProcessor(dataRoot));
        }

        return services;
    }
}

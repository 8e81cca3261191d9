// Stand-in for the gallery's REST server: builds it on photoq's own service registration, creates
// the schema, seeds the configured tenants and account, and starts listening.
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Cli.Infrastructure;
using PhotoGallery.Data;
using PhotoGallery.Services.Account;
using PhotoGallery.Services.Tenant;

namespace GalleryServer;

public static class GalleryServerHost
{
    /// <summary>
    /// Reads Gallery:ConnectionString, Gallery:DataRoot, Gallery:Account, Gallery:Password and
    /// Gallery:Tenants (slugs; a tenant's name is its slug) from the usual ASP.NET Core settings
    /// (appsettings.json, environment, command line), and listens where --urls or Urls says. The
    /// returned app is already started; stop it with StopAsync or wait with WaitForShutdownAsync.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        var gallery = builder.Configuration.GetSection("Gallery");
        string connectionString = requiredSetting(gallery, "ConnectionString");
        string dataRoot = requiredSetting(gallery, "DataRoot");
        string account = requiredSetting(gallery, "Account");
        string password = requiredSetting(gallery, "Password");
        string[] tenantSlugs = gallery.GetSection("Tenants").GetChildren()
            .Select(c => c.Value)
            .OfType<string>()
            .Where(slug => slug.Length > 0)
            .ToArray();

        // The same registration as photoq's direct command, so both reach one database and one
        // data root.
        ServiceFactory.AddGalleryServices(builder.Services, connectionString, dataRoot);

        // Photos can be larger than Kestrel's default 30 MB body limit.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
        // EF Core would otherwise log every SQL command.
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

        var app = builder.Build();
        try
        {
            await seedAsync(app.Services, tenantSlugs, account, password);
            GalleryEndpoints.Map(app);

            await app.StartAsync();
            return app;
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    private static string requiredSetting(IConfigurationSection section, string key)
    {
        string? value = section[key];
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException($"The setting {section.Path}:{key} is missing.");
        return value;
    }

    /// <summary>
    /// Creates the schema if the database has none, then each tenant and the account that are not
    /// there yet. An existing account keeps its password.
    /// </summary>
    private static async Task seedAsync(IServiceProvider services, string[] tenantSlugs, string account, string password)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PhotoGalleryDbContext>();
        var tenantService = scope.ServiceProvider.GetRequiredService<ITenantService>();
        var accountService = scope.ServiceProvider.GetRequiredService<IAccountService>();

        await db.Database.EnsureCreatedAsync();

        foreach (string slug in tenantSlugs)
        {
            if ((await tenantService.GetBySlugAsync(slug)).TryGet(out _))
                continue;

            var created = await tenantService.CreateAsync(slug, slug);
            if (!created.TryGet(out _))
                throw new InvalidOperationException(created.Error);
        }

        if (!await db.Accounts.AnyAsync(a => a.LoginName == account))
        {
            var created = await accountService.CreateAsync(account, password);
            if (!created.TryGet(out _))
                throw new InvalidOperationException(created.Error);
        }
    }
}

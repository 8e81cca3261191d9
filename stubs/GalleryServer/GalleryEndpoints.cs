// Stand-in for the gallery's REST server: the endpoints photoq's API client (src/Api) calls, with
// bearer tokens from the login kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PhotoGallery.Cli.Api;
using PhotoGallery.Cli.Backends;
using PhotoGallery.Domain;
using PhotoGallery.Parameters;
using PhotoGallery.Queries;
using PhotoGallery.Services.Account;
using PhotoGallery.Services.Container;
using PhotoGallery.Services.Media;
using PhotoGallery.Services.Tenant;

namespace GalleryServer;

/// <summary>
/// Every path in a URL is slash-separated and starts with the tenant slug. Errors are answered as
/// plain text: 401 without a valid token, 404 for a path that does not exist, 400 or 409 when a
/// service refuses.
/// </summary>
internal static class GalleryEndpoints
{
    private const string _loginIdKey = "GalleryServer.LoginId";
    private const string _bearerPrefix = "Bearer ";

    public static void Map(WebApplication app)
    {
        // Token to LoginId, for as long as this server runs.
        var tokens = new ConcurrentDictionary<string, Guid>();
        var backend = new DirectGalleryBackend(app.Services);

        app.MapPost("/api/auth/login", (ApiLoginRequest request, IAccountService accounts, CancellationToken ct)
            => loginAsync(tokens, request, accounts, ct));

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            string? header = context.HttpContext.Request.Headers.Authorization;
            if (header is null
                || !header.StartsWith(_bearerPrefix, StringComparison.OrdinalIgnoreCase)
                || !tokens.TryGetValue(header[_bearerPrefix.Length..].Trim(), out Guid loginId))
                return failure(StatusCodes.Status401Unauthorized, "A valid bearer token is required.");

            context.HttpContext.Items[_loginIdKey] = loginId;
            return await next(context);
        });

        api.MapGet("/containers/{**path}", getContainerAsync);
        api.MapPost("/containers/{**path}", createContainerAsync);
        api.MapDelete("/containers/{**path}", (string? path, CancellationToken ct)
            => deleteContainerAsync(backend, path, ct));
        api.MapGet("/snapshot/{tenant}", (string tenant, CancellationToken ct)
            => runBackendAsync(async () => Results.Ok(await backend.GetSnapshotAsync(tenant, ct))));
        api.MapPut("/files/{**path}", uploadFileAsync);
        api.MapGet("/files/{**path}", (string? path, CancellationToken ct)
            => downloadFileAsync(backend, path, ct));
        api.MapDelete("/files/{**path}", (string? path, CancellationToken ct)
            => deleteFileAsync(backend, path, ct));
    }

    private static async Task<IResult> loginAsync(
        ConcurrentDictionary<string, Guid> tokens, ApiLoginRequest request, IAccountService accounts, CancellationToken ct)
    {
        var result = await accounts.AuthenticateAsync(request.Account ?? "", request.Password ?? "", ct);
        if (!result.TryGet(out var account))
            return failure(StatusCodes.Status401Unauthorized, result.Error);

        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = account.LoginId;
        return Results.Ok(new ApiLoginResponse(token));
    }

    /// <summary>
    /// No path gives the root with every tenant as a child; an album comes with its files, any
    /// other container with its children.
    /// </summary>
    private static async Task<IResult> getContainerAsync(
        string? path, ITenantService tenants, IContainerService containers, IGetAlbumFiles getAlbumFiles, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length == 0)
        {
            var allTenants = await tenants.GetAllAsync(ct);
            return Results.Ok(new ApiContainerResponse
            {
                Type = "root",
                ContainerName = "Gallery",
                Children = allTenants.Select(t => toResponse(t)).ToList()
            });
        }

        var (_, container, error) = await resolveAsync(tenants, containers, segments, ct);
        if (container is null)
            return failure(StatusCodes.Status404NotFound, error);

        if (container is Album album)
        {
            var files = await getAlbumFiles.ExecuteAsync(new GetAlbumFilesParameters(album.ContainerId), ct);
            return Results.Ok(toResponse(album, files: files.Select(toFileResponse).ToList()));
        }

        var childrenResult = await containers.GetChildrenAsync(container.ContainerId, ct);
        if (!childrenResult.TryGet(out var children))
            return failure(StatusCodes.Status400BadRequest, childrenResult.Error);

        return Results.Ok(toResponse(container, children: children.Select(c => toResponse(c)).ToList()));
    }

    /// <summary>
    /// The path's last segment is the new container's place, everything before it the parent; the
    /// slug comes from the name. The logged-in account becomes the owner.
    /// </summary>
    private static async Task<IResult> createContainerAsync(
        string? path, string? name, string? type, HttpContext http, ITenantService tenants, IContainerService containers, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length < 2)
            return failure(StatusCodes.Status400BadRequest, "The path needs the tenant slug and the new container's place.");
        if (string.IsNullOrWhiteSpace(name))
            return failure(StatusCodes.Status400BadRequest, "The name is missing.");
        if (type is not ("folder" or "album"))
            return failure(StatusCodes.Status400BadRequest, "The type must be 'folder' or 'album'.");

        var (_, parent, error) = await resolveAsync(tenants, containers, segments[..^1], ct);
        if (parent is null)
            return failure(StatusCodes.Status404NotFound, error);

        Guid ownerLoginId = loginIdOf(http);
        string slug = toSlug(name);
        Container? created;
        string? createError;
        if (type == "folder")
        {
            var result = await containers.CreateFolderAsync(parent.ContainerId, name, slug, ownerLoginId: ownerLoginId, cancellationToken: ct);
            created = result.TryGet(out var folder) ? folder : null;
            createError = result.Error;
        }
        else
        {
            var result = await containers.CreateAlbumAsync(parent.ContainerId, name, slug, ownerLoginId: ownerLoginId, cancellationToken: ct);
            created = result.TryGet(out var album) ? album : null;
            createError = result.Error;
        }

        return created is null
            ? failure(StatusCodes.Status409Conflict, createError)
            : Results.Json(toResponse(created), statusCode: StatusCodes.Status201Created);
    }

    private static async Task<IResult> deleteContainerAsync(DirectGalleryBackend backend, string? path, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length < 2)
            return failure(StatusCodes.Status400BadRequest, "A tenant cannot be deleted.");

        return await runBackendAsync(async () =>
        {
            await backend.DeleteContainerAsync(segments[0], underTenant(segments), ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// The body is the file's bytes and its Content-Type the file's. It is buffered in a temp file
    /// first, since the size must be known. The logged-in account becomes the uploader.
    /// </summary>
    private static async Task<IResult> uploadFileAsync(
        string? path, HttpContext http, ITenantService tenants, IContainerService containers, IMediaService media, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length < 2)
            return failure(StatusCodes.Status400BadRequest, "The path needs the tenant slug and the file name.");

        var (tenant, album, error) = await resolveAsync(tenants, containers, segments[..^1], ct);
        if (tenant is null || album is null)
            return failure(StatusCodes.Status404NotFound, error);

        string originalName = segments[^1];
        await using var buffer = new FileStream(
            Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        await http.Request.Body.CopyToAsync(buffer, ct);
        buffer.Position = 0;

        var result = await media.UploadFileAsync(
            tenantId: tenant.ContainerId,
            containerId: album.ContainerId,
            internalFilename: originalName,
            contentType: http.Request.ContentType ?? "application/octet-stream",
            filename: originalName,
            sizeInBytes: buffer.Length,
            fileStream: buffer,
            uploadedByLoginId: loginIdOf(http),
            cancellationToken: ct);

        return result.TryGet(out var file)
            ? Results.Json(toFileResponse(file), statusCode: StatusCodes.Status201Created)
            : failure(StatusCodes.Status400BadRequest, result.Error);
    }

    private static async Task<IResult> downloadFileAsync(DirectGalleryBackend backend, string? path, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length < 2)
            return failure(StatusCodes.Status400BadRequest, "The path needs the tenant slug and the file name.");

        return await runBackendAsync(async () =>
            Results.Stream(await backend.DownloadFileAsync(segments[0], underTenant(segments), ct), "application/octet-stream"));
    }

    private static async Task<IResult> deleteFileAsync(DirectGalleryBackend backend, string? path, CancellationToken ct)
    {
        string[] segments = splitPath(path);
        if (segments.Length < 2)
            return failure(StatusCodes.Status400BadRequest, "The path needs the tenant slug and the file name.");

        return await runBackendAsync(async () =>
        {
            await backend.DeleteFileAsync(segments[0], underTenant(segments), ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// DirectGalleryBackend reports a missing tenant, container or file as InvalidOperationException
    /// with "not found" in the message (404) and a refused change the same way without it (409).
    /// </summary>
    private static async Task<IResult> runBackendAsync(Func<Task<IResult>> call)
    {
        try
        {
            return await call();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return failure(StatusCodes.Status404NotFound, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return failure(StatusCodes.Status409Conflict, ex.Message);
        }
        catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return failure(StatusCodes.Status404NotFound, "The file's content is missing from the data root.");
        }
    }

    /// <summary>
    /// Resolves "tenant/a/b"; the tenant alone gives the tenant's own container.
    /// </summary>
    private static async Task<(Tenant? Tenant, Container? Container, string? Error)> resolveAsync(
        ITenantService tenants, IContainerService containers, string[] segments, CancellationToken ct)
    {
        var tenantResult = await tenants.GetBySlugAsync(segments[0], ct);
        if (!tenantResult.TryGet(out var tenant))
            return (null, null, tenantResult.Error);

        var containerResult = await containers.ResolvePathAsync(tenant.ContainerId, segments[1..], ct);
        if (!containerResult.TryGet(out var container))
            return (tenant, null, $"Path '{string.Join('/', segments)}' not found.");

        return (tenant, container, null);
    }

    private static ApiContainerResponse toResponse(
        Container container, List<ApiContainerResponse>? children = null, List<ApiFileResponse>? files = null)
    {
        return new ApiContainerResponse
        {
            Type = container switch
            {
                Tenant => "tenant",
                Album => "album",
                _ => "folder"
            },
            ContainerSlug = container.ContainerSlug,
            ContainerName = container.ContainerName,
            CreatedAt = container.CreatedAt,
            AgeRestriction = container.AgeRestriction,
            VisibleFrom = container.VisibleFrom,
            VisibleUntil = container.VisibleUntil,
            QuotaBytes = container.QuotaBytes,
            MaxFileCount = container.MaxFileCount,
            OwnerLoginId = container.OwnerLoginId,
            Children = children ?? [],
            Files = files ?? []
        };
    }

    private static ApiFileResponse toFileResponse(MediaFile file)
    {
        return new ApiFileResponse
        {
            OriginalFilename = file.OriginalFilename,
            SizeBytes = file.SizeBytes,
            ContentType = file.ContentType,
            UploadedAt = file.UploadedAt,
            UploadedByLoginId = file.UploadedByLoginId
        };
    }

    private static IResult failure(int statusCode, string? message)
        => Results.Text(message ?? "", "text/plain", statusCode: statusCode);

    private static Guid loginIdOf(HttpContext http) => (Guid)http.Items[_loginIdKey]!;

    private static string[] splitPath(string? path) => (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The path below the tenant, "a/b" for "tenant/a/b".
    /// </summary>
    private static string underTenant(string[] segments) => string.Join('/', segments[1..]);

    /// <summary>
    /// As photoq makes slugs: lower-cased, spaces and underscores turned into hyphens.
    /// </summary>
    private static string toSlug(string text) => text.ToLowerInvariant().Replace(' ', '-').Replace('_', '-');
}

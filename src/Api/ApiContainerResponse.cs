namespace PhotoGallery.Cli.Api;

/// <summary>
/// A container as the API lists it: the root (which lists tenants), a tenant, a folder or an album,
/// with its direct children and, for an album, its files. Children carry their own fields but no
/// children or files of their own.
/// </summary>
public class ApiContainerResponse
{
    /// <summary>
    /// "root", "tenant", "folder" or "album".
    /// </summary>
    public string Type { get; init; } = "";

    public string ContainerSlug { get; init; } = "";

    public string ContainerName { get; init; } = "";

    public DateTime CreatedAt { get; init; }

    public int? AgeRestriction { get; init; }

    public DateTime? VisibleFrom { get; init; }

    public DateTime? VisibleUntil { get; init; }

    public long? QuotaBytes { get; init; }

    public int? MaxFileCount { get; init; }

    public Guid? OwnerLoginId { get; init; }

    public List<ApiContainerResponse> Children { get; init; } = [];

    public List<ApiFileResponse> Files { get; init; } = [];
}

/// <summary>
/// A file of an album as the API lists it.
/// </summary>
public class ApiFileResponse
{
    public string OriginalFilename { get; init; } = "";

    public long SizeBytes { get; init; }

    public string ContentType { get; init; } = "";

    public DateTime UploadedAt { get; init; }

    public Guid? UploadedByLoginId { get; init; }
}

/// <summary>
/// Body of POST api/auth/login.
/// </summary>
public record ApiLoginRequest(string Account, string Password);

/// <summary>
/// Answer of POST api/auth/login: the bearer token for every other call.
/// </summary>
public record ApiLoginResponse(string Token);

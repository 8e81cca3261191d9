// Stand-in for the gallery's PhotoGallery.Domain library: the entities and the result type that
// photoq and the stand-in server use.
using System.Diagnostics.CodeAnalysis;

namespace PhotoGallery.Domain;

/// <summary>
/// A node of a tenant's tree. The tenant itself is the root container of that tree.
/// </summary>
public abstract class Container
{
    public Guid ContainerId { get; set; }
    public Guid? ParentId { get; set; }
    public string ContainerSlug { get; set; } = "";
    public string ContainerName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int? AgeRestriction { get; set; }
    public DateTime? VisibleFrom { get; set; }
    public DateTime? VisibleUntil { get; set; }
    public long? QuotaBytes { get; set; }
    public int? MaxFileCount { get; set; }
    public Guid? OwnerLoginId { get; set; }
}

public class Tenant : Container;

public class Folder : Container;

public class Album : Container;

public class MediaFile
{
    public Guid FileId { get; set; }
    public Guid TenantId { get; set; }
    public Guid ContainerId { get; set; }
    public string OriginalFilename { get; set; } = "";
    public string FileExtension { get; set; } = "";
    public long SizeBytes { get; set; }
    public string ContentType { get; set; } = "";
    public DateTime UploadedAt { get; set; }
    public Guid? UploadedByLoginId { get; set; }
}

public class Account
{
    public Guid LoginId { get; set; }
    public string LoginName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
}

/// <summary>
/// A service's answer: a value, or the reason there is none.
/// </summary>
public sealed class Result<T>
{
    private readonly T? _value;

    private Result(T? value, string? error)
    {
        _value = value;
        Error = error;
    }

    public string? Error { get; }

    public static Result<T> Success(T value) => new(value, null);

    public static Result<T> Failure(string error) => new(default, error);

    public bool TryGet([MaybeNullWhen(false)] out T value)
    {
        value = _value;
        return Error is null;
    }
}

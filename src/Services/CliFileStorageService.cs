/*
 * Keeps media files on local disk under the data root, with one folder per tenant and a shard
 * subfolder named by the last two characters of the file id. Besides the original, it names three
 * derived image variants by suffix and a .gfi text file holding a human-readable path, all in the
 * same folder. Saving creates folders as needed, and deleting removes whichever of the five files
 * exist.
 */
using PhotoGallery.Services.Media;

namespace PhotoGallery.Cli.Services;

public class CliFileStorageService : IFileStorageService
{
    private string _dataRoot;

    public CliFileStorageService(string dataRoot)
    {
        _dataRoot = dataRoot;
    }

    private string getShardDir(Guid tenantId, Guid fileId)
    {
        string fileName = fileId.ToString();
        // Example: an id ending in 3f0a goes into shard 0a, so one tenant's files spread over up
        // to 256 hex-named subfolders.
        string shard = fileName[^2..];
        return Path.Combine(_dataRoot, tenantId.ToString(), shard);
    }

    private string getFilePath(Guid tenantId, Guid fileId, string extension)
    {
        string dir = getShardDir(tenantId, fileId);
        // The extension is appended as given, so any leading dot must be part of it.
        return Path.Combine(dir, $"{fileId}{extension}");
    }

    public async Task SaveFileAsync(Guid tenantId, Guid fileId, string extension, Stream content, CancellationToken cancellationToken = default)
    {
        string path = getFilePath(tenantId, fileId, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // FileMode.Create overwrites an existing file.
        await using FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        await content.CopyToAsync(fs, cancellationToken);
    }

    public Task DeleteFileAsync(Guid tenantId, Guid fileId, string extension, CancellationToken cancellationToken = default)
    {
        string dir = getShardDir(tenantId, fileId);

        // The .gfi name does not depend on the extension.
        string[] patterns =
        [
            $"{fileId}{extension}",
            $"{fileId}_thumb{extension}",
            $"{fileId}_cover{extension}",
            $"{fileId}_full{extension}",
            $"{fileId}.gfi"
        ];

        foreach (string pattern in patterns)
        {
            string path = Path.Combine(dir, pattern);
            // Missing files are skipped, and the shard folder is left in place even when it ends
            // up empty.
            if (File.Exists(path))
                File.Delete(path);
        }

        return Task.CompletedTask;
    }

    public Stream OpenFileRead(Guid tenantId, Guid fileId, string extension)
    {
        string path = getFilePath(tenantId, fileId, extension);
        // Throws if the file is missing; the caller owns the returned stream and must dispose it.
        return new FileStream(path, FileMode.Open, FileAccess.Read);
    }

    public string GetFilePath(Guid tenantId, Guid fileId, string extension)
        => getFilePath(tenantId, fileId, extension);

    /// <summary>
    /// The path getters only build names and do not check that the file exists.
    /// </summary>
    public string GetThumbnailPath(Guid tenantId, Guid fileId, string extension)
    {
        string dir = getShardDir(tenantId, fileId);
        return Path.Combine(dir, $"{fileId}_thumb{extension}");
    }

    public string GetCoverPath(Guid tenantId, Guid fileId, string extension)
    {
        string dir = getShardDir(tenantId, fileId);
        return Path.Combine(dir, $"{fileId}_cover{extension}");
    }

    public string GetFullPath(Guid tenantId, Guid fileId, string extension)
    {
        string dir = getShardDir(tenantId, fileId);
        return Path.Combine(dir, $"{fileId}_full{extension}");
    }

    public async Task SaveGfiAsync(Guid tenantId, Guid fileId, string humanReadablePath, CancellationToken cancellationToken = default)
    {
        string dir = getShardDir(tenantId, fileId);
        string gfiPath = Path.Combine(dir, $"{fileId}.gfi");
        Directory.CreateDirectory(Path.GetDirectoryName(gfiPath)!);
        await File.WriteAllTextAsync(gfiPath, humanReadablePath, cancellationToken);
    }

    public async Task UpdateGfiPathsAsync(Guid tenantId, IReadOnlyList<(Guid FileId, string HumanPath)> updates, CancellationToken cancellationToken = default)
    {
        // Each sidecar is rewritten in turn, so a failure part way through leaves the earlier
        // entries already updated.
        foreach ((Guid fileId, string humanPath) in updates)
        {
            await SaveGfiAsync(tenantId, fileId, humanPath, cancellationToken);
        }
    }
}

/*
 * Builds a LocalNode tree from a directory on disk, recursing depth-first through subdirectories.
 * Each node keeps only image files that pass the extension check and any wildcard filters. Options
 * can skip files entirely or drop empty directories. Relative paths are joined with '/', starting
 * empty at the root.
 */
namespace PhotoGallery.Cli.Sync;

public static class LocalFilesystemScanner
{
    /// <summary>
    /// Compared case-insensitively, so ".JPG" matches; Path.GetExtension includes the leading dot.
    /// </summary>
    private static readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tiff", ".tif"
    };

    public static LocalNode Scan(string rootPath, SyncOptions options)
    {
        var rootName = Path.GetFileName(rootPath);
        return scanDirectory(rootPath, string.Empty, rootName, options);
    }

    private static LocalNode scanDirectory(string fullPath, string relativePath, string name, SyncOptions options)
    {
        var files = new List<LocalFileInfo>();
        var children = new List<LocalNode>();

        if (!options.FoldersOnly)
        {
            foreach (var filePath in Directory.GetFiles(fullPath))
            {
                var extension = Path.GetExtension(filePath);
                if (!matchesFilters(filePath, extension, options.Filters))
                    continue;

                var info = new FileInfo(filePath);
                files.Add(new LocalFileInfo(info.Name, info.Length, filePath));
            }
        }

        foreach (var subDirPath in Directory.GetDirectories(fullPath))
        {
            var subDirName = Path.GetFileName(subDirPath);
            var subDirRelative = string.IsNullOrEmpty(relativePath)
                ? subDirName
                : relativePath + "/" + subDirName;

            var child = scanDirectory(subDirPath, subDirRelative, subDirName, options);

            // Pruning works bottom-up: a directory whose children were all dropped is itself empty
            // and is dropped too.
            if (!options.UseEmptyFolders && child.Files.Count == 0 && child.Children.Count == 0)
                continue;

            children.Add(child);
        }

        // A directory with at least one kept file is an album; otherwise it is a folder.
        var type = files.Count > 0 ? "album" : "folder";
        return new LocalNode(relativePath, name, type, files, children);
    }

    private static bool matchesFilters(string filePath, string extension, string[] filters)
    {
        // The extension check comes first, so filters can only narrow the image set; "*.txt"
        // matches nothing.
        if (!_imageExtensions.Contains(extension))
            return false;

        if (filters.Length == 0)
            return true;

        var fileName = Path.GetFileName(filePath);
        foreach (var filter in filters)
        {
            if (matchWildcard(fileName, filter))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive glob with '*' only. Tracing "a*b*c" on "abcbc": a found at 0, b found from
    /// 1 at 1, and c (last) at 4, ending at 5, which equals the length, so true.
    /// </summary>
    private static bool matchWildcard(string input, string pattern)
    {
        var parts = pattern.Split('*');
        int pos = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length == 0)
                continue;
            // A last part after a '*' must end the name, so its last occurrence is the one to try.
            int found = i > 0 && i == parts.Length - 1
                ? input.LastIndexOf(part, StringComparison.OrdinalIgnoreCase)
                : input.IndexOf(part, pos, StringComparison.OrdinalIgnoreCase);
            // Also catches -1 when a part is absent, since pos is never negative.
            if (found < pos)
                return false;
            if (i == 0 && found != 0)
                return false;
            pos = found + part.Length;
        }
        // A pattern not ending in '*' must consume the whole name; "img*" skips this check.
        if (parts[parts.Length - 1].Length > 0 && pos != input.Length)
            return false;
        return true;
    }
}

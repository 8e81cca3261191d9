/*
 * Immutable record for one scanned local directory, its image files and subdirectories.
 */
namespace PhotoGallery.Cli.Sync;

public record LocalNode(
    string RelativePath,
    string Name,
    string Type,
    IReadOnlyList<LocalFileInfo> Files,
    IReadOnlyList<LocalNode> Children);

/*
 * Immutable records describing a gallery tree: nodes holding files and child nodes, with a
 * snapshot wrapping the root.
 */
namespace PhotoGallery.Cli.Sync;

public record GalleryNode(
    string Path,
    string Type,
    string? Slug,
    string Name,
    IReadOnlyList<GalleryFileInfo> Files,
    IReadOnlyList<GalleryNode> Children);

public record GalleryFileInfo(
    string Filename,
    long SizeBytes,
    string? ContentType);

public record GallerySnapshot(GalleryNode Root);

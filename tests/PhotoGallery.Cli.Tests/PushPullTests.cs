/*
 * Tests push and pull through the connection flags in gallery.Api, and holds the helpers that the
 * other test classes import with using static. SampleTree builds a local tree, SyncFolder runs
 * push or pull for the photos tenant, and GalleryFiles reads what the gallery stores through
 * rescue rather than through the CLI's listing. Push mirrors the local tree onto the gallery and
 * deletes what the folder lacks unless --nodelete is given. Pull mirrors the gallery into the
 * folder and removes local-only files and directories. Directory names become slugs: "Trips"
 * becomes trips, "Summer 2025" becomes summer-2025 and "Old_Stuff" becomes old-stuff.
 */
using Xunit;

namespace PhotoGallery.Cli.Tests;

public class PushPullTests
{
    /// <summary>
    /// Trips/Summer 2025 holds two images and a text file; Old_Stuff one image; Notes only text.
    /// </summary>
    internal static TempDir SampleTree()
    {
        // Only images are uploaded, so a push of this tree stores three files and the two text
        // files stay local.
        var tree = new TempDir();
        tree.WriteImage("Trips/Summer 2025/a.jpg", 40);
        tree.WriteImage("Trips/Summer 2025/b.png", 50);
        tree.Write("Trips/Summer 2025/notes.txt", "not an image"u8.ToArray());
        tree.WriteImage("Old_Stuff/z.jpg", 20);
        tree.Write("Notes/todo.txt", "not an image"u8.ToArray());
        return tree;
    }

    /// <summary>
    /// What the gallery holds for a tenant, read back from its data root by rescue.
    /// </summary>
    internal static Dictionary<string, byte[]> GalleryFiles(Gallery gallery, string tenant = "photos")
    {
        // The files are read into memory before the using disposes the directory. Each key starts
        // with the tenant slug, as in "photos/trips/summer-2025/a.jpg".
        using var output = new TempDir();
        Assert.Equal(0, Cli.Run("rescue", "--dataroot", gallery.DataRoot.Path, "--folder", output.Path, "--tenant", tenant).ExitCode);
        return output.Files();
    }

    /// <summary>
    /// The caller's flags go last, after the tenant, the folder and the connection flags from
    /// gallery.Api.
    /// </summary>
    internal static (int ExitCode, string Output) SyncFolder(Gallery gallery, string command, TempDir folder, params string[] flags)
        => Cli.Run([command, "--tenant", "photos", "--folder", folder.Path, .. gallery.Api, .. flags]);

    [Fact]
    public async Task Push_uploads_the_tree_then_only_what_changed()
    {
        await using var gallery = await Gallery.StartAsync();
        using var local = SampleTree();

        var (exitCode, output) = SyncFolder(gallery, "push", local);

        Assert.Equal(0, exitCode);
        // The first push creates trips as a folder, since it holds only a directory, and
        // summer-2025 as an album, since it holds images.
        Assert.Contains("+ folder trips", output);
        Assert.Contains("+ album trips/summer-2025", output);
        Assert.Contains("Uploaded: 3", output);
        var stored = GalleryFiles(gallery);
        Assert.Equal(["photos/old-stuff/z.jpg", "photos/trips/summer-2025/a.jpg", "photos/trips/summer-2025/b.png"], stored.Keys.Order());
        // The stored bytes equal the local file, so the upload does not alter the image.
        Assert.Equal(local.Files()["Trips/Summer 2025/b.png"], stored["photos/trips/summer-2025/b.png"]);

        // The second round rewrites a.jpg, adds c.jpg and removes b.png, so the next push uploads
        // two files, deletes one and leaves z.jpg alone.
        local.WriteImage("Trips/Summer 2025/a.jpg", 90);
        local.WriteImage("Trips/Summer 2025/c.jpg", 60);
        File.Delete(local["Trips/Summer 2025/b.png"]);
        (exitCode, output) = SyncFolder(gallery, "push", local);

        Assert.Equal(0, exitCode);
        Assert.Contains("upload trips/summer-2025/a.jpg", output);
        Assert.Contains("upload trips/summer-2025/c.jpg", output);
        Assert.Contains("delete trips/summer-2025/b.png", output);
        Assert.DoesNotContain("z.jpg", output);
        stored = GalleryFiles(gallery);
        Assert.Equal(["photos/old-stuff/z.jpg", "photos/trips/summer-2025/a.jpg", "photos/trips/summer-2025/c.jpg"], stored.Keys.Order());
        // The gallery's a.jpg is replaced by the new local version.
        Assert.Equal(local.Files()["Trips/Summer 2025/a.jpg"], stored["photos/trips/summer-2025/a.jpg"]);

        // With --nodelete, the c.jpg missing locally gives no deletion to make, so push reports
        // that everything is in sync and the gallery keeps c.jpg.
        File.Delete(local["Trips/Summer 2025/c.jpg"]);
        (exitCode, output) = SyncFolder(gallery, "push", local, "--nodelete");

        Assert.Equal(0, exitCode);
        Assert.Contains("Everything is in sync", output);
        Assert.Contains("photos/trips/summer-2025/c.jpg", GalleryFiles(gallery).Keys);
    }

    [Fact]
    public async Task Push_removes_a_gallery_only_album()
    {
        await using var gallery = await Gallery.StartAsync();
        using var local = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", local).ExitCode);

        // Removing Old_Stuff locally leaves its album only in the gallery, and push deletes both
        // its file and the album itself, so ls of the tenant no longer shows old-stuff.
        Directory.Delete(local["Old_Stuff"], recursive: true);
        var (exitCode, output) = SyncFolder(gallery, "push", local);

        Assert.Equal(0, exitCode);
        Assert.Contains("delete old-stuff/z.jpg", output);
        Assert.DoesNotContain("old-stuff", Cli.Run(["ls", "photos", .. gallery.Api]).Output);
        Assert.DoesNotContain("photos/old-stuff/z.jpg", GalleryFiles(gallery).Keys);
    }

    [Fact]
    public async Task Pull_brings_the_tenant_down_and_keeps_the_folder_in_step()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", source).ExitCode);
        using var local = new TempDir();

        // Pulling into an empty folder creates slug-named directories and downloads all three
        // images.
        var (exitCode, output) = SyncFolder(gallery, "pull", local);

        Assert.Equal(0, exitCode);
        Assert.Contains("Downloaded: 3", output);
        Assert.Equal(["old-stuff/z.jpg", "trips/summer-2025/a.jpg", "trips/summer-2025/b.png"], local.Files().Keys.Order());
        Assert.Equal(source.Files()["Trips/Summer 2025/a.jpg"], local.Files()["trips/summer-2025/a.jpg"]);

        // a.jpg is overwritten with three bytes and two local-only images are added, so the next
        // pull must restore a.jpg, while --nodelete keeps the extras.
        local.Write("trips/summer-2025/a.jpg", [1, 2, 3]);
        local.WriteImage("trips/summer-2025/extra.jpg");
        local.WriteImage("trips/summer-2025/extra.png");
        (exitCode, output) = SyncFolder(gallery, "pull", local, "--nodelete");

        Assert.Equal(0, exitCode);
        Assert.Equal(source.Files()["Trips/Summer 2025/a.jpg"], local.Files()["trips/summer-2025/a.jpg"]);
        Assert.True(File.Exists(local["trips/summer-2025/extra.jpg"]));

        (exitCode, _) = SyncFolder(gallery, "pull", local, "--filter", "*.png");

        // With --filter *.png, pull handles only png files, so the local-only extra.png is deleted
        // while extra.jpg, outside the filter, stays.
        Assert.Equal(0, exitCode);
        Assert.False(File.Exists(local["trips/summer-2025/extra.png"]));
        Assert.True(File.Exists(local["trips/summer-2025/extra.jpg"]));

        // --nofiles makes pull create the directory tree with no files in it.
        using var structure = new TempDir();
        (exitCode, output) = SyncFolder(gallery, "pull", structure, "--nofiles");

        Assert.Equal(0, exitCode);
        Assert.Empty(structure.Files());
        Assert.True(Directory.Exists(structure["trips/summer-2025"]));
        Assert.True(Directory.Exists(structure["old-stuff"]));
    }

    [Fact]
    public async Task Pull_removes_a_local_only_file_and_deletes_nothing_on_the_gallery()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", source).ExitCode);
        using var local = new TempDir();
        Assert.Equal(0, SyncFolder(gallery, "pull", local).ExitCode);
        // A local-only file inside a pulled album and a whole local-only directory are both
        // removed by the next pull, and neither counts as an error.
        local.WriteImage("trips/summer-2025/local-only.jpg");
        local.WriteImage("mine/m.jpg");

        var (exitCode, output) = SyncFolder(gallery, "pull", local);

        Assert.Equal(0, exitCode);
        Assert.Contains("Errors: 0", output);
        Assert.False(File.Exists(local["trips/summer-2025/local-only.jpg"]));
        Assert.False(Directory.Exists(local["mine"]));
        // The gallery still holds its three files after the pull.
        Assert.Equal(3, GalleryFiles(gallery).Count);
    }

    [Fact]
    public async Task Pull_keeps_the_names_of_local_directories_that_match_by_slug()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", source).ExitCode);
        using var local = new TempDir();
        // The local directories are "Trips/Summer 2025", whose slugs match the gallery's
        // trips/summer-2025, and a.jpg already equals the gallery copy.
        local.Write("Trips/Summer 2025/a.jpg", source.Files()["Trips/Summer 2025/a.jpg"]);
        local.WriteImage("My Stuff/m.jpg");

        Assert.Equal(0, SyncFolder(gallery, "pull", local).ExitCode);

        // b.png lands in the existing "Trips/Summer 2025" rather than in a new slug-named
        // directory. old-stuff has no local match, so it is created under its slug. "My Stuff"
        // matches no container and is removed.
        Assert.Equal(new[] { "Trips/Summer 2025/a.jpg", "Trips/Summer 2025/b.png", "old-stuff/z.jpg" }.Order(), local.Files().Keys.Order());
        Assert.False(Directory.Exists(local["My Stuff"]));
        // A second pull finds nothing to change, so the slug matching holds across runs.
        Assert.Contains("Everything is in sync", SyncFolder(gallery, "pull", local).Output);
    }

    [Fact]
    public async Task A_failed_download_exits_1_and_bad_arguments_are_refused()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", source).ExitCode);
        // Deleting every .png under the data root removes the blob of b.png, so its download fails
        // while the others succeed.
        foreach (string blob in Directory.EnumerateFiles(gallery.DataRoot.Path, "*.png", SearchOption.AllDirectories))
            File.Delete(blob);
        using var local = new TempDir();

        var (exitCode, output) = SyncFolder(gallery, "pull", local);

        Assert.Equal(1, exitCode);
        Assert.Contains("Error downloading b.png", output);
        Assert.Contains("Errors: 1", output);
        // Files that download successfully still arrive despite the failure.
        Assert.True(File.Exists(local["trips/summer-2025/a.jpg"]));

        (exitCode, output) = Cli.Run(["pull", "--tenant", "photos", "--folder", local["missing"], .. gallery.Api]);
        // A folder that does not exist is refused rather than created.
        Assert.Equal(1, exitCode);
        Assert.Contains("does not exist", output);

        (exitCode, output) = SyncFolder(gallery, "push", local, "--nofiles", "--emptyfolders");
        // The two flags are refused together, and the exit code is only checked to be non-zero.
        Assert.NotEqual(0, exitCode);
        Assert.Contains("--nofiles and --emptyfolders are mutually exclusive", output);
    }
}

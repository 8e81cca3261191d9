/*
 * Runs the CLI's direct command against a test gallery, giving it the database connection string
 * and data root path instead of the gallery URL that the other test classes use. The first test
 * pushes the sample tree in server mode, inspects the data root for each image's blob, its .gfi
 * sidecar holding the path and its size variants, counts the stored files through rescue, and
 * pulls them back in client mode. The second test covers --filter, --nodelete, --folders, a wrong
 * mode and a trailing-wildcard pattern. Both tests use the direct helper below and the tree and
 * rescue helpers imported from PushPullTests.
 */
using Xunit;
using static PhotoGallery.Cli.Tests.PushPullTests;

namespace PhotoGallery.Cli.Tests;

public class DirectTests
{
    /// <summary>
    /// Fixes the tenant to photos and appends the caller's flags last, so each call states only its
    /// mode, its folder and the flags that differ.
    /// </summary>
    private static (int ExitCode, string Output) direct(Gallery gallery, string mode, TempDir folder, params string[] flags)
        => Cli.Run(["direct", "--db", gallery.ConnectionString, "--dataroot", gallery.DataRoot.Path, "--mode", mode,
            "--tenant", "photos", "--folder", folder.Path, .. flags]);

    [Fact]
    public async Task Direct_server_stores_blobs_sidecars_and_thumbnails_that_client_and_rescue_read_back()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        // A 4x3 GIF: the image library decodes GIF but cannot encode it.
        source.Write("Trips/Summer 2025/c.gif", Convert.FromHexString(
            "47494638396104000300810000ff000000ff000000ffffffff2c000000000400030000020844a831e2408d4801003b"));

        var (exitCode, output) = direct(gallery, "server", source);

        Assert.Equal(0, exitCode);
        // The sample tree gives three images and the GIF makes a fourth; the two text files are
        // not uploaded, which is why the count is 4.
        Assert.Contains("Uploaded: 4", output);
        var blobs = gallery.DataRoot.Files();
        // A sidecar's bytes are the path from the tenant slug down to the file, so the sidecar
        // matching a.jpg names its blob; cutting ".gfi" off gives the stem that the blob and its
        // variants share.
        string gfi = Assert.Single(blobs, f => f.Value.AsSpan().SequenceEqual("photos/trips/summer-2025/a.jpg"u8)).Key;
        string stem = gfi[..^".gfi".Length];
        // The blob keeps the source extension and exactly the source bytes.
        Assert.Equal(source.Files()["Trips/Summer 2025/a.jpg"], blobs[stem + ".jpg"]);
        // A JPEG gets all three variants, and each is saved with the .jpg extension.
        foreach (string size in new[] { "_thumb", "_cover", "_full" })
            Assert.Contains(stem + size + ".jpg", blobs.Keys);
        // For the GIF only the _thumb variant is asserted, and it keeps the .gif extension.
        string gif = Assert.Single(blobs, f => f.Value.AsSpan().SequenceEqual("photos/trips/summer-2025/c.gif"u8)).Key;
        Assert.Contains(gif[..^".gfi".Length] + "_thumb.gif", blobs.Keys);
        // Rescue reads back the three sample images plus the GIF.
        Assert.Equal(4, GalleryFiles(gallery).Count);

        // Client mode writes into an empty folder and uses slugs as directory names, so "Summer
        // 2025" comes back as summer-2025.
        using var pulled = new TempDir();
        (exitCode, output) = direct(gallery, "client", pulled);

        Assert.Equal(0, exitCode);
        Assert.Equal(source.Files()["Trips/Summer 2025/b.png"], pulled.Files()["trips/summer-2025/b.png"]);
        // Nothing comes back for Notes, which held only text.
        Assert.Equal(["old-stuff/z.jpg", "trips/summer-2025/a.jpg", "trips/summer-2025/b.png", "trips/summer-2025/c.gif"], pulled.Files().Keys.Order());
    }

    [Fact]
    public async Task Direct_honours_nodelete_folders_and_filter_and_refuses_an_unknown_mode()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();

        // With --filter *.png, only b.png of the three images is uploaded.
        Assert.Equal(0, direct(gallery, "server", source, "--filter", "*.png").ExitCode);
        Assert.Equal(["photos/trips/summer-2025/b.png"], GalleryFiles(gallery).Keys);

        // A full push then adds a.jpg and z.jpg; after b.png is removed locally, --nodelete keeps
        // it in the gallery, so the count stays at 3.
        Assert.Equal(0, direct(gallery, "server", source).ExitCode);
        File.Delete(source["Trips/Summer 2025/b.png"]);
        Assert.Equal(0, direct(gallery, "server", source, "--nodelete").ExitCode);
        Assert.Equal(3, GalleryFiles(gallery).Count);

        using var structure = new TempDir();
        // With --folders, client mode builds the directory tree without writing any file.
        Assert.Equal(0, direct(gallery, "client", structure, "--folders").ExitCode);
        Assert.Empty(structure.Files());
        Assert.True(Directory.Exists(structure["trips/summer-2025"]));

        var (exitCode, output) = direct(gallery, "sideways", source);
        Assert.Equal(1, exitCode);
        Assert.Contains("--mode must be 'server' or 'client'", output);

        // "*g" matches a name ending in g, even when the name holds a g before its end.
        using var named = new TempDir();
        named.WriteImage("Set/img_1.jpg");
        Assert.Equal(0, direct(gallery, "server", named, "--filter", "*g").ExitCode);
        // Without --nodelete, this server run also deletes what the folder lacks, so a.jpg, b.png
        // and z.jpg go and only img_1.jpg stays.
        Assert.Equal(["photos/set/img_1.jpg"], GalleryFiles(gallery).Keys);
    }
}

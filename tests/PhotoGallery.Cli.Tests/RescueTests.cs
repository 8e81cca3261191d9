/*
 * Runs the rescue command through Program.Main against a temporary data root of sharded blobs,
 * each with a .gfi sidecar naming its readable path, then checks the copied tree and the summary
 * counts in the output.
 */
using Xunit;

namespace PhotoGallery.Cli.Tests;

public class RescueTests
{
    /// <summary>
    /// Two tenants' blobs in the gallery's sharded layout, each beside its .gfi sidecar; one blob
    /// has a thumbnail beside it, and one sidecar has lost its blob.
    /// </summary>
    private static TempDir layOutDataRoot()
    {
        var root = new TempDir();
        root.Write("t1/aa/0001.jpg", [1, 2, 3]);
        root.Write("t1/aa/0001_thumb.jpg", [9]);
        root.Write("t1/aa/0001.gfi", "photos/trips/summer/a.jpg"u8.ToArray());
        root.Write("t1/bb/0002.png", [4, 5]);
        // The trailing newline must be trimmed, since the expected copy is photos/b.png.
        root.Write("t1/bb/0002.gfi", "photos/b.png\n"u8.ToArray());
        root.Write("t2/cc/0003.jpg", [6]);
        root.Write("t2/cc/0003.gfi", "other/album/c.jpg"u8.ToArray());
        // This sidecar has no blob beside it, and it is the one error counted in the full run.
        root.Write("t2/dd/0004.gfi", "other/album/lost.jpg"u8.ToArray());
        return root;
    }

    [Fact]
    public void Rescue_copies_each_blob_to_its_readable_path_and_keeps_one_tenant_on_request()
    {
        using var dataRoot = layOutDataRoot();
        using var all = new TempDir();
        using var photos = new TempDir();

        var (exitCode, output) = Cli.Run("rescue", "--dataroot", dataRoot.Path, "--folder", all.Path);

        Assert.Equal(0, exitCode);
        // The thumbnail has no sidecar, so it is not copied.
        Assert.Equal(["other/album/c.jpg", "photos/b.png", "photos/trips/summer/a.jpg"], all.Files().Keys.Order());
        Assert.Equal(new byte[] { 1, 2, 3 }, all.Files()["photos/trips/summer/a.jpg"]);
        Assert.Matches(@"Recovered\s*│\s*3", output);
        Assert.Matches(@"Errors\s*│\s*1", output);

        (exitCode, output) = Cli.Run("rescue", "--dataroot", dataRoot.Path, "--folder", photos.Path, "--tenant", "PHOTOS");

        Assert.Equal(0, exitCode);
        Assert.Equal(["photos/b.png", "photos/trips/summer/a.jpg"], photos.Files().Keys.Order());
        // The --tenant filter matches the first folder of the readable path, ignoring case, so
        // other/album/c.jpg and other/album/lost.jpg are the two skipped.
        Assert.Matches(@"Skipped\s*│\s*2", output);
    }

    [Fact]
    public void Rescue_reports_a_data_root_without_sidecars()
    {
        using var dataRoot = new TempDir();
        using var output = new TempDir();
        // A blob with no sidecar still gives exit code 0.
        dataRoot.Write("t1/aa/0001.jpg", [1]);

        var (exitCode, text) = Cli.Run("rescue", "--dataroot", dataRoot.Path, "--folder", output.Path);

        Assert.Equal(0, exitCode);
        Assert.Contains("No .gfi sidecar files found.", text);
    }
}

/*
 * After a push of the sample tree, runs ls at the root, at a tenant, a folder and an album, both
 * plain and with --detail, and matches the rows it prints. Container rows carry a type letter, a
 * slug and a name; file rows carry a size, a content type, a time and an id. A second test shows
 * that a refused login and an unknown path both come out as "API Error:" with exit code 1.
 */
using Xunit;
using static PhotoGallery.Cli.Tests.PushPullTests;

namespace PhotoGallery.Cli.Tests;

public class LsTests
{
    [Fact]
    public async Task Ls_lists_tenants_containers_and_album_files()
    {
        await using var gallery = await Gallery.StartAsync();
        using var local = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", local).ExitCode);
        // The file's length on disk is the size that ls is expected to print in bytes.
        long aSize = new FileInfo(local["Trips/Summer 2025/a.jpg"]).Length;

        var (exitCode, output) = Cli.Run(["ls", .. gallery.Api]);
        Assert.Equal(0, exitCode);
        // Without a path, ls lists the tenants, here other and photos, each with the type letter
        // t.
        Assert.Contains("root", output);
        Assert.Matches(@"t\s+other\s+other", output);
        Assert.Matches(@"t\s+photos\s+photos", output);
        Assert.Contains("2 containers", output);

        (exitCode, output) = Cli.Run(["ls", "/photos/", .. gallery.Api]);
        // A leading and a trailing slash are accepted around the tenant slug. old-stuff is listed
        // as an album because it held an image, and trips as a folder because it held only a
        // directory.
        Assert.Equal(0, exitCode);
        Assert.Contains("tenant photos (photos)", output);
        Assert.Matches(@"a\s+old-stuff", output);
        Assert.Matches(@"f\s+trips", output);

        (exitCode, output) = Cli.Run(["ls", "photos/trips/summer-2025", .. gallery.Api]);
        Assert.Equal(0, exitCode);
        Assert.Contains("album summer-2025 (photos/trips/summer-2025)", output);
        // The pattern expects the name, the byte size with B, the content type, a time as
        // yyyy-MM-dd HH:mm and a 36-character id. Interpolation turns the doubled braces into the
        // single braces the regex needs.
        Assert.Matches($@"a\.jpg\s+{aSize} B\s+image/jpeg\s+\d{{4}}-\d\d-\d\d \d\d:\d\d\s+[0-9a-f-]{{36}}", output);
        Assert.Contains("b.png", output);
        // notes.txt was never uploaded, and the summary counts only the two images.
        Assert.DoesNotContain("notes.txt", output);
        Assert.Contains("2 files (", output);

        (exitCode, output) = Cli.Run(["ls", "photos/trips", "--detail", .. gallery.Api]);
        // --detail draws a table with column headers such as Visible From and box-drawing borders
        // between cells, and it uses the singular "1 container" for a single row.
        Assert.Equal(0, exitCode);
        Assert.Contains("Containers", output);
        Assert.Contains("Visible From", output);
        Assert.Matches(@"│ album\s+│ summer-2025", output);
        Assert.Contains("1 container", output);

        (exitCode, output) = Cli.Run(["ls", "photos/trips/summer-2025", "--detail", .. gallery.Api]);
        // File rows in the detail table start with the letter i, followed by the name and the size
        // in their own cells.
        Assert.Contains("Files", output);
        Assert.Matches($@"│ i\s+│ a\.jpg\s+│\s+{aSize} B │", output);

        // The other tenant holds nothing, so its listing reports Empty.
        Assert.Contains("Empty", Cli.Run(["ls", "other", .. gallery.Api]).Output);
    }

    [Fact]
    public async Task Ls_reports_a_refused_login_and_a_missing_path_as_api_errors()
    {
        await using var gallery = await Gallery.StartAsync();

        // Explicit flags with a wrong password replace gallery.Api here, so the login fails.
        var (exitCode, output) = Cli.Run("ls", "photos", "--url", gallery.Url, "--account", "alice", "--password", "wrong");
        Assert.Equal(1, exitCode);
        Assert.Contains("API Error:", output);

        (exitCode, output) = Cli.Run(["ls", "photos/nowhere", .. gallery.Api]);
        // An unknown container inside an existing tenant also fails, and the message carries the
        // 404 status.
        Assert.Equal(1, exitCode);
        Assert.Contains("API Error:", output);
        Assert.Contains("404", output);
    }
}

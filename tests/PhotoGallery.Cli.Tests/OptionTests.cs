/*
 * Runs pull and ls with no connection flags, so the API URL, account, encrypted password, tenant,
 * folder and filter must come from an appsettings file and from an environment file chosen by
 * DOTNET_ENVIRONMENT. The tenant in the Testing file overrides the one in appsettings, and a
 * --password flag on the command line overrides the stored password.
 */
using PhotoGallery.Cli.Infrastructure;
using Xunit;
using static PhotoGallery.Cli.Tests.PushPullTests;

namespace PhotoGallery.Cli.Tests;

public class OptionTests
{
    [Fact]
    public async Task Defaults_from_appsettings_and_the_environment_file_fill_the_missing_flags()
    {
        await using var gallery = await Gallery.StartAsync();
        using var source = SampleTree();
        Assert.Equal(0, SyncFolder(gallery, "push", source).ExitCode);
        using var local = new TempDir();
        local.WriteImage("old-stuff/kept.png");
        using var settings = new AppSettings(new
        {
            ApiUrl = gallery.Url,
            Account = "alice",
            Password = CryptoHelper.Encrypt("secret"),
            Tenant = "other",
            Folder = local.Path,
            Filter = new[] { "*.jpg" }
        });
        settings.WriteEnvironmentFile("Testing", new { Tenant = "photos" });
        // The variable applies to the whole process, so the finally clears it for every later run
        // in the same process.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Testing");
        try
        {
            var (exitCode, output) = Cli.Run("pull");

            Assert.Equal(0, exitCode);
            Assert.Contains("Downloaded: 3", output);
            Assert.Equal(["old-stuff/kept.png", "old-stuff/z.jpg", "trips/summer-2025/a.jpg", "trips/summer-2025/b.png"], local.Files().Keys.Order());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", null);
        }

        // Without the Testing file the tenant is other again, and the wrong --password on the
        // command line takes precedence over the stored one, so the login is refused.
        var (_, ls) = Cli.Run("ls", "--password", "wrong");
        Assert.Contains("API Error:", ls);
    }
}

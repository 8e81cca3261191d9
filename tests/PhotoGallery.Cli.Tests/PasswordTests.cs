/*
 * Runs encrypt and recoverpw on an appsettings file that holds an account and a password. encrypt
 * replaces the password with an "ENCRYPTED:" value and leaves the other keys as they were, and a
 * second encrypt changes nothing. recoverpw prints the plain password and writes it back, and a
 * second recoverpw reports that it is not encrypted. The second test covers a file with no
 * password and a file that is missing.
 */
using Xunit;

namespace PhotoGallery.Cli.Tests;

public class PasswordTests
{
    [Fact]
    public void Encrypt_then_recoverpw_round_trips_the_password_beside_the_binary()
    {
        using var settings = new AppSettings(new { Account = "alice", Password = "s3cret" });

        var (exitCode, output) = Cli.Run("encrypt");
        Assert.Equal(0, exitCode);
        Assert.Contains("Password encrypted", output);
        string encrypted = AppSettings.Read();
        // The file must no longer hold the plain password anywhere, and the account stays as
        // written.
        Assert.DoesNotContain("s3cret", encrypted);
        Assert.Contains("\"Password\": \"ENCRYPTED:", encrypted);
        Assert.Contains("\"Account\": \"alice\"", encrypted);

        (exitCode, output) = Cli.Run("encrypt");
        Assert.Equal(0, exitCode);
        Assert.Contains("already encrypted", output);
        // The whole file is compared with the first result, so a second run neither encrypts the
        // value twice nor alters the file.
        Assert.Equal(encrypted, AppSettings.Read());

        (exitCode, output) = Cli.Run("recoverpw");
        Assert.Equal(0, exitCode);
        Assert.Contains("Password: s3cret", output);
        // recoverpw also stores the plain password back in the file, which is why the next run
        // finds nothing to decrypt.
        Assert.Contains("\"Password\": \"s3cret\"", AppSettings.Read());

        (exitCode, output) = Cli.Run("recoverpw");
        Assert.Equal(0, exitCode);
        Assert.Contains("not encrypted", output);
    }

    [Fact]
    public void Encrypt_and_recoverpw_answer_a_missing_password_and_a_missing_file()
    {
        using (new AppSettings(new { Account = "alice" }))
        {
            // Only the message is checked here, not the exit code.
            Assert.Contains("No password found", Cli.Run("encrypt").Output);
            Assert.Contains("No password found", Cli.Run("recoverpw").Output);

            string original = File.ReadAllText(AppSettings.FilePath);
            // The file is deleted inside the using block, and the finally writes the original text
            // back even when an assertion throws, so the file exists again when the block ends.
            File.Delete(AppSettings.FilePath);
            try
            {
                var (exitCode, output) = Cli.Run("encrypt");
                Assert.Equal(1, exitCode);
                Assert.Contains("appsettings.json not found", output);
                // recoverpw also exits with 1 when the file is missing.
                Assert.Equal(1, Cli.Run("recoverpw").ExitCode);
            }
            finally
            {
                File.WriteAllText(AppSettings.FilePath, original);
            }
        }
    }
}

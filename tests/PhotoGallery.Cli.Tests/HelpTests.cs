/*
 * Checks the help that the CLI prints. The global help, given no arguments or -?, shows the usage
 * guide above the command list, which names pull, push, ls and encrypt but not direct, rescue or
 * recoverpw. A command's own help leaves out the guide, and a command missing from the list still
 * runs when it is named.
 */
using Xunit;

namespace PhotoGallery.Cli.Tests;

public class HelpTests
{
    /// <summary>
    /// With an empty [InlineData], xUnit passes an empty params array, so this case runs the CLI
    /// with no arguments.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("-?")]
    public void Global_help_prints_the_guide_then_the_visible_commands(params string[] args)
    {
        var (_, output) = Cli.Run(args);

        Assert.Contains("Usage Guide", output);
        Assert.True(output.IndexOf("Usage Guide") < output.IndexOf("COMMANDS:"));
        foreach (string command in new[] { "pull", "push", "ls", "encrypt" })
            Assert.Matches($@"\n\s+{command}\s", output[output.IndexOf("COMMANDS:")..]);
        foreach (string hidden in new[] { "direct", "rescue", "recoverpw" })
            Assert.DoesNotMatch($@"\n\s+{hidden}\s", output[output.IndexOf("COMMANDS:")..]);
    }

    [Fact]
    public void Command_help_has_no_guide_and_hidden_commands_run_by_name()
    {
        var (_, pullHelp) = Cli.Run("pull", "--help");
        Assert.DoesNotContain("Usage Guide", pullHelp);
        Assert.Contains("--nodelete", pullHelp);

        // Rescue is absent from the list but still parses its options and checks the data root,
        // failing with exit code 1 on a path that does not exist.
        var (exitCode, rescue) = Cli.Run("rescue", "--dataroot", "/nonexistent/photoq", "--folder", "/tmp");
        Assert.Equal(1, exitCode);
        Assert.Contains("Data root '/nonexistent/photoq' does not exist.", rescue);
    }
}

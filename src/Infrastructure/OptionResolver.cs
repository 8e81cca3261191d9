/*
 * Resolves a command option by trying the command-line value, then the config key under Defaults,
 * then an interactive prompt; an empty string counts as missing at each step. The secret variant
 * decrypts prefixed config values and masks typed input, and the array variant never prompts.
 */
using Microsoft.Extensions.Configuration;
using Spectre.Console;

namespace PhotoGallery.Cli.Infrastructure;

public static class OptionResolver
{
    public static string Resolve(string? cliValue, string configKey, IConfiguration config, string promptLabel)
    {
        if (!string.IsNullOrEmpty(cliValue)) return cliValue;

        string? configValue = config[$"Defaults:{configKey}"];
        if (!string.IsNullOrEmpty(configValue)) return configValue;

        return AnsiConsole.Prompt(new TextPrompt<string>($"Enter [green]{promptLabel}[/]:"));
    }

    public static string ResolveSecret(string? cliValue, string configKey, IConfiguration config, string promptLabel)
    {
        if (!string.IsNullOrEmpty(cliValue)) return cliValue;

        string? configValue = config[$"Defaults:{configKey}"];
        if (!string.IsNullOrEmpty(configValue))
        {
            // Config values without the prefix are returned as written.
            return CryptoHelper.IsEncrypted(configValue)
                ? CryptoHelper.Decrypt(configValue)
                : configValue;
        }

        return AnsiConsole.Prompt(new TextPrompt<string>($"Enter [green]{promptLabel}[/]:").Secret());
    }

    public static string[] ResolveArray(string[]? cliValue, string configKey, IConfiguration config)
    {
        // A null or empty array falls through to config, which may also yield an empty array.
        if (cliValue is { Length: > 0 }) return cliValue;

        return config.GetSection($"Defaults:{configKey}").GetChildren()
            .Select(c => c.Value)
            .Where(v => !string.IsNullOrEmpty(v))
            .ToArray()!;
    }
}

/*
 * Reads Defaults:Password from appsettings.json next to the executable and prints it. If the value
 * is in encrypted form, it is decrypted and the whole file is rewritten with the plain value in
 * its place. A missing file or unparsable JSON returns exit code 1. An absent, empty or already
 * plain password is reported and returns 0 without touching the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Spectre.Console;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Infrastructure;

namespace PhotoGallery.Cli.Commands;

public class RecoverPwCommand : Command<RecoverPwCommand.Settings>
{
    public class Settings : CommandSettings;

    public override int Execute(CommandContext context, Settings settings)
    {
        string appsettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        if (!File.Exists(appsettingsPath))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] appsettings.json not found.");
            return 1;
        }

        string json = File.ReadAllText(appsettingsPath);
        // Comments are skipped so a commented settings file still parses, and they are therefore
        // not carried into the rewritten file.
        JsonNode? root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip
        });

        if (root is null)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Failed to parse appsettings.json.");
            return 1;
        }

        // Either level can be missing, in which case the null-conditional chain yields null
        // instead of throwing.
        string? encryptedPassword = root["Defaults"]?["Password"]?.GetValue<string>();

        if (string.IsNullOrEmpty(encryptedPassword))
        {
            AnsiConsole.MarkupLine("[yellow]No password found in Defaults:Password.[/]");
            return 0;
        }

        if (!CryptoHelper.IsEncrypted(encryptedPassword))
        {
            AnsiConsole.MarkupLine("[yellow]Password is not encrypted (stored as plain text).[/]");
            AnsiConsole.MarkupLine($"Password: [bold]{Markup.Escape(encryptedPassword)}[/]");
            return 0;
        }

        string plainPassword = CryptoHelper.Decrypt(encryptedPassword);

        AnsiConsole.MarkupLine($"Password: [bold]{Markup.Escape(plainPassword)}[/]");

        root["Defaults"]!["Password"] = plainPassword;

        JsonSerializerOptions writeOptions = new()
        {
            WriteIndented = true
        };

        // Serializing the node tree rewrites the entire file, indented and with a trailing
        // newline.
        File.WriteAllText(appsettingsPath, root.ToJsonString(writeOptions) + Environment.NewLine);

        AnsiConsole.MarkupLine("[green]Password decrypted and written back to appsettings.json.[/]");
        return 0;
    }
}

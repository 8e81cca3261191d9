using System.Text.Json;
using System.Text.Json.Nodes;
using PhotoGallery.Cli.Infrastructure;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PhotoGallery.Cli.Commands;

/// <summary>
/// Encrypts the Defaults:Password value in appsettings.json.  One-off setup:
///
///   photoq encrypt
///
/// After this, every API-calling command automatically decrypts the password
/// at resolution time — no --password flag or manual decryption needed.
/// </summary>
public class EncryptCommand : Command<EncryptCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override int Execute(CommandContext context, Settings settings)
    {
        string appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(appSettingsPath))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] appsettings.json not found.");
            return 1;
        }

        string json = File.ReadAllText(appSettingsPath);
        // Comments in appsettings.json are skipped so that parsing succeeds; they are lost when
        // the file is written back below.
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip };

        JsonNode? node = JsonNode.Parse(json, documentOptions: options);
        if (node == null)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Failed to parse appsettings.json.");
            return 1;
        }

        // Extract current password (plaintext or already encrypted)
        string? password = node["Defaults"]?["Password"]?.GetValue<string>();
        // A missing Defaults section, a missing Password key or an empty value all count as
        // "nothing to do" and return 0 rather than an error.
        if (string.IsNullOrEmpty(password))
        {
            AnsiConsole.MarkupLine("[yellow]No password found in Defaults:Password.[/]");
            return 0;
        }

        // This check stops the command from encrypting an already encrypted value a second time,
        // so running it again leaves the file unchanged.
        if (CryptoHelper.IsEncrypted(password))
        {
            AnsiConsole.MarkupLine("[yellow]Password is already encrypted.[/]");
            return 0;
        }

        string encrypted = CryptoHelper.Encrypt(password);

        // Replace value in JSON tree
        node["Defaults"]!["Password"] = encrypted;

        // Write back with indentation
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        // The whole file is rewritten with indentation, so the original formatting and comments
        // are not kept. A trailing newline is added to end the file.
        File.WriteAllText(appSettingsPath, node.ToJsonString(jsonOptions) + Environment.NewLine);

        AnsiConsole.MarkupLine("[green]Password encrypted and written to appsettings.json.[/]");
        return 0;
    }
}

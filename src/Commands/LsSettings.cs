/*
 * Declares the arguments and options of the listing command. The class only carries values bound
 * from the command line and holds no logic of its own.
 */
using System.ComponentModel;
using System.Text.Json;
using Spectre.Console;
using Spectre.Console.Cli;
using PhotoGallery.Cli.Api;
using PhotoGallery.Cli.Infrastructure;
using PhotoGallery.Cli.Output;

namespace PhotoGallery.Cli.Commands;

public class LsSettings : CommandSettings
{
    /// <summary>
    /// Position 0 and the square brackets make the path optional, so Path stays null when no
    /// argument is given.
    /// </summary>
    [CommandArgument(0, "[PATH]")]
    [Description("Gallery path to list — omit for root, use tenant slug for a tenant, add /folder/album segments to drill down")]
    public string? Path { get; init; }

    [CommandOption("--url <API_URL>")]
    [Description("Base URL of the gallery REST API (falls back to Defaults:ApiUrl in appsettings.json)")]
    public string? Url { get; init; }

    [CommandOption("--account <NAME>")]
    [Description("Account email or username for API authentication")]
    public string? Account { get; init; }

    [CommandOption("--password <PASSWORD>")]
    [Description("Password for authentication (supports ENCRYPTED: values, prompted if omitted)")]
    public string? Password { get; init; }

    /// <summary>
    /// This flag takes no value: giving it sets true, and leaving it out keeps the false default.
    /// </summary>
    [CommandOption("--detail")]
    [Description("Show extended details in two separate lists (containers and files)")]
    [DefaultValue(false)]
    public bool Detail { get; init; }
}

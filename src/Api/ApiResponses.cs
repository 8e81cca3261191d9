namespace PhotoGallery.Cli.Api;

/// <summary>
/// Shared handling of the API's answers.
/// </summary>
internal static class ApiResponses
{
    /// <summary>
    /// Throws HttpRequestException for a status outside 2xx, with the error text the server sent.
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        string errorText = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        throw new HttpRequestException(
            $"{(int)response.StatusCode} ({response.ReasonPhrase}) {errorText}".TrimEnd(), null, response.StatusCode);
    }
}

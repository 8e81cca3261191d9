namespace PhotoGallery.Cli.Api;

/// <summary>
/// Shared handling of the API's answers.
/// </summary>
internal static class ApiResponses
{
    /// <summary>
    /// The server's error text is at most this long in an exception message; a longer body (an
    /// HTML error page, say) is cut.
    /// </summary>
    private const int _maxErrorTextLength = 500;

    /// <summary>
    /// Throws HttpRequestException for a status outside 2xx, with the message of
    /// EnsureSuccessStatusCode followed by the error text the server sent, if any.
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        string errorText;
        try
        {
            errorText = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            errorText = "";
        }

        if (errorText.Length > _maxErrorTextLength)
            errorText = errorText[.._maxErrorTextLength] + "…";

        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex) when (errorText.Length > 0)
        {
            throw new HttpRequestException($"{ex.Message} {errorText}", ex, response.StatusCode);
        }
    }
}

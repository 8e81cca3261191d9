using System.Net.Http.Headers;
using System.Net.Http.Json;
using PhotoGallery.Cli.Sync;

namespace PhotoGallery.Cli.Api;

/// <summary>
/// Client of the gallery's REST API. The HttpClient's BaseAddress must end with "/" and its handler
/// must add the bearer token (see AuthDelegatingHandler). Every path is slash-separated and starts
/// with the tenant slug; each segment is escaped on the way out. A failed call throws
/// HttpRequestException.
/// </summary>
public class GalleryApiClient
{
    private readonly HttpClient _httpClient;

    public GalleryApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// An empty path gives the root, whose children are the tenants.
    /// </summary>
    public async Task<ApiContainerResponse> GetContainerAsync(string path, CancellationToken cancellationToken = default)
    {
        string escapedPath = escapePath(path);
        string uri = escapedPath.Length == 0 ? "api/containers" : $"api/containers/{escapedPath}";

        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        return await readJsonAsync<ApiContainerResponse>(response, cancellationToken);
    }

    public async Task<GallerySnapshot> GetSnapshotAsync(string tenantSlug, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/snapshot/{Uri.EscapeDataString(tenantSlug)}", cancellationToken);
        return await readJsonAsync<GallerySnapshot>(response, cancellationToken);
    }

    /// <summary>
    /// The path's last segment is the new container's place and everything before it is the
    /// parent; the server takes the slug from name. type is "folder" or "album".
    /// </summary>
    public async Task CreateContainerAsync(string path, string name, string type, CancellationToken cancellationToken = default)
    {
        string uri = $"api/containers/{escapePath(path)}?name={Uri.EscapeDataString(name)}&type={Uri.EscapeDataString(type)}";

        using var response = await _httpClient.PostAsync(uri, null, cancellationToken);
        await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Removes the container with everything under it.
    /// </summary>
    public async Task DeleteContainerAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/containers/{escapePath(path)}", cancellationToken);
        await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The path ends with the file name; a file of the same name in the album is replaced. The
    /// stream stays open (the caller disposes it). sizeBytes is sent as the length only for a
    /// stream that cannot seek; a seekable one gives its own length.
    /// </summary>
    public async Task UploadFileAsync(string path, Stream content, long sizeBytes, string contentType, CancellationToken cancellationToken = default)
    {
        var body = new StreamContent(content);
        body.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        if (!content.CanSeek)
            body.Headers.ContentLength = sizeBytes;

        using var response = await _httpClient.PutAsync($"api/files/{escapePath(path)}", body, cancellationToken);
        await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the file's bytes as they arrive; the caller must dispose the stream, which frees the
    /// connection.
    /// </summary>
    public async Task<Stream> DownloadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync(
            $"api/files/{escapePath(path)}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
            await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/files/{escapePath(path)}", cancellationToken);
        await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// "my tenant/a b/c.jpg" becomes "my%20tenant/a%20b/c.jpg"; empty segments (leading, trailing or
    /// doubled slashes) are dropped.
    /// </summary>
    private static string escapePath(string path)
    {
        return string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
    }

    private static async Task<T> readJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await ApiResponses.EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new HttpRequestException($"The server sent an empty answer to {response.RequestMessage?.RequestUri}.");
    }
}

using System.Net.Http.Json;

namespace PhotoGallery.Cli.Api;

/// <summary>
/// Logs in to the API once and keeps the bearer token for the rest of the run. The HttpClient
/// given must not carry an AuthDelegatingHandler built on this authenticator, since the login
/// itself goes through it.
/// </summary>
public class ApiAuthenticator
{
    private readonly HttpClient _httpClient;
    private readonly string _account;
    private readonly string _password;

    private string? _token;

    public ApiAuthenticator(HttpClient httpClient, string account, string password)
    {
        _httpClient = httpClient;
        _account = account;
        _password = password;
    }

    /// <summary>
    /// Returns the cached token, logging in first if there is none yet. A refused login throws
    /// HttpRequestException and caches nothing, so a later call tries again.
    /// </summary>
    public async Task<string> GetTokenAsync()
    {
        return _token ??= await loginAsync();
    }

    private async Task<string> loginAsync()
    {
        using var response = await _httpClient.PostAsJsonAsync("api/auth/login", new ApiLoginRequest(_account, _password));
        await ApiResponses.EnsureSuccessAsync(response, CancellationToken.None);

        var login = await response.Content.ReadFromJsonAsync<ApiLoginResponse>();
        return login!.Token;
    }
}

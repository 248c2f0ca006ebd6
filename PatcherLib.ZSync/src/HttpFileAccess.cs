/*
 * Fetches remote files over HTTP, relative to a shared base address, as bytes or as text, adding
 * an Authorization header when one was given. Both methods build a GET request, throw on a
 * non-success status and read the whole body.
 */
using System.Net.Http;

namespace PatcherLib.ZSync;

public class HttpFileAccess
{
    /// <summary>
    /// One shared client for all instances; relative paths resolve against this base address,
    /// the AUTOPATCHER_URL environment variable when it is set.
    /// </summary>
    private readonly static HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(10), BaseAddress = new Uri(Environment.GetEnvironmentVariable("AUTOPATCHER_URL") ?? "https://autopatcher.services.example")};
    private readonly string _authHeader;

    /// <summary>
    /// An empty header, the default, means requests are sent without Authorization.
    /// </summary>
    public HttpFileAccess(string authHeader = "")
    {
        _authHeader = authHeader;
    }

    public async Task<byte[]?> FetchFileAsync(string remotePath, CancellationToken token)
    {
        // Backslashes become slashes, so a Windows-style path such as dir\file.bin becomes the URL
        // path dir/file.bin.
        using var request = new HttpRequestMessage(HttpMethod.Get, remotePath.Replace('\\', '/'));
        if (_authHeader != "")
            request.Headers.TryAddWithoutValidation("Authorization", _authHeader);
        // ResponseHeadersRead returns once the headers arrive; the body is then read fully into
        // memory below.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync(token);
    }

    public async Task<string> FetchStringAsync(string remotePath, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, remotePath.Replace('\\', '/'));
        if (_authHeader != "")
            request.Headers.TryAddWithoutValidation("Authorization", _authHeader);
        using var response = await HttpClient.SendAsync(request, token);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync(token);
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelnoNo.Core;

/// <summary>
/// A request the backend answered with a status that is not a success.
/// </summary>
public sealed class ApiFailure(HttpStatusCode status) : HttpRequestException($"API request failed: {(int)status}", null, status)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// Posts JSON to the backend. Paths are relative to the base URL, so "auth/login" lands on
/// "&lt;base&gt;/auth/login".
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri root;
    public Uri BaseUri { get; }

    public ApiClient(string baseUrl, HttpMessageHandler handler, bool disposeHandler = true)
    {
        BaseUri = new Uri(baseUrl);
        // A base without a trailing slash would lose its last segment when a path is joined to it.
        root = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        http = new HttpClient(handler, disposeHandler);
    }

    public async Task<T> PostAsync<T>(string path, object body, string? accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(root, path))
        {
            Content = JsonContent.Create(body, body.GetType(), options: Product.Json)
        };
        if (accessToken != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new ApiFailure(response.StatusCode);
        var text = await response.Content.ReadAsStringAsync(ct);
        return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, Product.Json)!;
    }

    public void Dispose() => http.Dispose();
}

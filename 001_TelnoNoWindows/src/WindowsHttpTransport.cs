using System.Net.Http;

namespace TelnoNo.Windows;

internal static class WindowsHttpTransport
{
    /// <summary>
    /// The app's ordinary handler. Pooled connections are renewed, so requests follow the routes
    /// a tunnel adds or removes.
    /// </summary>
    public static HttpMessageHandler Create() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(1) };
}

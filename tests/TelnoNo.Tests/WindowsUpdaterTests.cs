/*
 * Checks that WindowsUpdater.DownloadAsync accepts only a release that passes every check. A
 * handler serves an archive built in memory, with a Content-Digest and Content-Length that each
 * test chooses. The archive holds release.json, which gives the version, the platform and the
 * installer's SHA-256, plus the installer itself. A good download leaves only the installer in a
 * per-test staging folder, while each failed check must throw InvalidDataException and leave no
 * file; Dispose deletes the folder.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TelnoNo.Core;
using TelnoNo.Windows;

namespace TelnoNo.Tests;

public class WindowsUpdaterTests : IDisposable
{
    private const string Base = "https://api.updates.example/api/v1/apps/telnono/windows-downloads/";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own staging folder.
    /// </summary>
    private readonly string staging = Path.Combine(Path.GetTempPath(), "telnono-update-" + Guid.NewGuid().ToString("N"));
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes(new string('i', 100));

    /// <summary>
    /// Serves the same body to every request; length overrides Content-Length, so the declared size
    /// can differ from the body.
    /// </summary>
    private sealed class Release(byte[] body, string digest, long? length = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            response.Content.Headers.ContentLength = length ?? body.Length;
            response.Headers.Add("Content-Digest", digest);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed, and that disposal,
    /// which writes the central directory, must happen before ToArray.
    /// </summary>
    private static byte[] Zip(int versionCode = 12, string versionName = "0.4.0")
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            // The manifest's digest is the uppercase hex that ToHexString produces.
            using (var writer = new StreamWriter(archive.CreateEntry("release.json").Open()))
                writer.Write($$$"""{"applicationId":"com.telnono.windows","platform":"windows","architecture":"x64","packageType":"installer","versionName":"{{{versionName}}}","versionCode":{{{versionCode}}},"files":{"RenlaZo-Setup.exe":"{{{Convert.ToHexString(SHA256.HashData(Installer))}}}"}}""");
            using var payload = archive.CreateEntry("RenlaZo-Setup.exe").Open();
            payload.Write(Installer);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Content-Digest value in byte-sequence form: the base64 SHA-256 between colons.
    /// </summary>
    private static string Digest(byte[] body) => $"sha-256=:{Convert.ToBase64String(SHA256.HashData(body))}:";

    private Task<string> Download(Release release, string url = Base + "3f2504e0-4f89-11d3-9a0c-0305e82c3301") =>
        WindowsUpdater.DownloadAsync(new AppUpdate("u", new ReleaseArtifact(12, "0.4.0", url), "New"), staging, new HttpClient(release), null, default);

    [Fact]
    public async Task AVerifiedReleaseIsStagedAsTheInstaller()
    {
        var zip = Zip();
        var progress = new List<int>();

        // Version 12 and "0.4.0" match the default archive's manifest.
        var path = await WindowsUpdater.DownloadAsync(new AppUpdate("u", new ReleaseArtifact(12, "0.4.0", Base + "3f2504e0-4f89-11d3-9a0c-0305e82c3301"), null),
            staging, new HttpClient(new Release(zip, Digest(zip))), new Progress<int>(progress.Add), default);

        Assert.Equal(Path.Combine(staging, "RenlaZo-Setup.exe"), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal([path], Directory.GetFiles(staging));
    }

    [Fact]
    public async Task ADownloadThatFailsACheckThrowsAndLeavesNoFile()
    {
        var zip = Zip();
        // A URL outside the downloads path is refused before the staging folder exists.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(new Release(zip, Digest(zip)), "https://api.updates.example/other/3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
        Assert.False(Directory.Exists(staging));

        // These fail in turn: the digest of another archive, a declared length 10 bytes short, and
        // manifests whose version code or version name differs from the artifact.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(new Release(zip, Digest(Zip(13)))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(new Release(zip, Digest(zip), zip.Length - 10)));
        foreach (var other in new[] { Zip(13), Zip(versionName: "0.4.1") })
            await Assert.ThrowsAsync<InvalidDataException>(() => Download(new Release(other, Digest(other))));
        // Earlier attempts may create the folder, but none may leave a file in it.
        Assert.Empty(Directory.GetFiles(staging));
    }

    public void Dispose()
    {
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
    }
}

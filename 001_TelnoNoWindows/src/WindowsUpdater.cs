/*
 * Downloads a release package for Windows, checks it against several independent rules, and puts
 * the installer it contains into a staging folder. It can then launch that installer silently.
 * DownloadAsync first checks the announced URI, the response size and the Content-Digest header.
 * It then streams the zip through CopyVerifiedAsync and checks that the zip's manifest matches the
 * announced version. Finally it extracts the installer through CopyVerifiedAsync again, this time
 * against the manifest's hash. The zip is always removed afterwards, and the installer is kept
 * only when every check passes.
 */
using TelnoNo.Core;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelnoNo.Windows;

internal static class WindowsUpdater
{
    private static readonly Uri DownloadBase = new("https://api.updates.example/api/v1/apps/telnono/windows-downloads/");
    /// <summary>
    /// 250 MiB (250 × 1024 × 1024). It caps both the downloaded zip and the installer inside it.
    /// </summary>
    private const int MaxPackageBytes = 262_144_000;
    private const string InstallerName = "RenlaZo-Setup.exe";

    internal static async Task<string> DownloadAsync(AppUpdate update, string stagingDirectory,
        HttpClient http, IProgress<int>? progress, CancellationToken ct)
    {
        var uri = update.DownloadUri;
        // GetLeftPart(Authority) compares scheme, host and port together. The rest of the path
        // after the base must be exactly one hyphenated GUID ("D" format), with no extra segments,
        // query or fragment.
        if (uri == null || uri.GetLeftPart(UriPartial.Authority) != DownloadBase.GetLeftPart(UriPartial.Authority)
            || !uri.AbsolutePath.StartsWith(DownloadBase.AbsolutePath, StringComparison.Ordinal)
            || !Guid.TryParseExact(uri.AbsolutePath[DownloadBase.AbsolutePath.Length..], "D", out _)
            || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("The update is not a RenlaZo release download.");

        Directory.CreateDirectory(stagingDirectory);
        // The header is added only when none is set, so a reused HttpClient does not collect
        // duplicate product tokens.
        if (http.DefaultRequestHeaders.UserAgent.Count == 0) http.DefaultRequestHeaders.UserAgent.ParseAdd($"{Product.Name}/{Product.Version}");
        var archivePath = Path.Combine(stagingDirectory, "download.zip");
        var installerPath = Path.Combine(stagingDirectory, InstallerName);
        // Tells the finally block whether to keep the extracted installer.
        var completed = false;
        try
        {
            // ResponseHeadersRead lets the size and digest be checked before any of the body is
            // read.
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long length = response.Content.Headers.ContentLength ?? -1L;
                // A missing Content-Length becomes -1, so it is rejected along with zero and
                // oversized lengths.
                if (length is < 1 or > MaxPackageBytes) throw new InvalidDataException("The update download size is invalid.");
                // The header is looked for first on the response and then on the content.
                // SingleOrDefault throws if it carries more than one value.
                var digest = response.Headers.TryGetValues("Content-Digest", out var values) || response.Content.Headers.TryGetValues("Content-Digest", out values) ? values.SingleOrDefault() : null;
                if (digest == null || !digest.StartsWith("sha-256=:", StringComparison.Ordinal) || !digest.EndsWith(':')) throw new InvalidDataException("The release checksum is missing.");
                // Strips the 9-character prefix and the trailing colon. For a 54-character header,
                // Substring(9, 44) leaves the 44-character Base64 of a 32-byte SHA-256. Malformed
                // Base64 throws FormatException.
                var checksum = Convert.FromBase64String(digest.Substring("sha-256=:".Length, digest.Length - 1 - "sha-256=:".Length));
                await using var content = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await CopyVerifiedAsync(content, archivePath, length, checksum, progress, ct).ConfigureAwait(false);
            }
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                var metadataEntry = archive.GetEntry("release.json");
                var payloadEntry = archive.GetEntry(InstallerName);
                // Exactly two entries are allowed, so any extra file in the zip fails the whole
                // update.
                if (archive.Entries.Count != 2 || metadataEntry == null || metadataEntry.Length > 16_384 || payloadEntry == null
                    || payloadEntry.Length is < 64 or > MaxPackageBytes) throw new InvalidDataException("The release does not contain a RenlaZo installer.");
                await using var metadata = metadataEntry.Open();
                using var document = await JsonDocument.ParseAsync(metadata, cancellationToken: ct).ConfigureAwait(false);
                var manifest = document.RootElement.Deserialize<InstallerManifest>(Product.Json);
                if (manifest == null || manifest.ApplicationId != "com.telnono.windows" || manifest.Platform != "windows"
                    || manifest.Architecture != "x64" || manifest.PackageType != "installer"
                    || manifest.VersionCode != update.Apk.VersionCode || manifest.VersionName != update.Apk.VersionName
                    || manifest.Files == null || !manifest.Files.TryGetValue(InstallerName, out var expectedHash)
                    || expectedHash == null) throw new InvalidDataException("The installer does not match the announced release.");
                await using var payload = payloadEntry.Open();
                // The hash comes as hex from the manifest, not from the HTTP header. Progress is
                // null here, so progress reports cover only the network download.
                await CopyVerifiedAsync(payload, installerPath, payloadEntry.Length, Convert.FromHexString(expectedHash), null, ct).ConfigureAwait(false);
            }
            completed = true;
            return installerPath;
        }
        finally
        {
            // The archive is deleted whether the method succeeds or fails. DeleteFile ignores the
            // case where it was never created.
            DeleteFile(archivePath);
            if (!completed) DeleteFile(installerPath);
        }
    }

    /// <summary>
    /// Hashes and writes each chunk together, so the content is read only once. It fails as soon as
    /// the data goes past the advertised length, before writing beyond it.
    /// </summary>
    private static async Task CopyVerifiedAsync(Stream source, string destination, long length, byte[] checksum, IProgress<int>? progress, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 131_072, useAsync: true);
        byte[] buffer = new byte[131_072]; long received = 0; int reported = 0;
        while (true)
        {
            int chunk = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (chunk == 0) break;
            received += chunk;
            if (received > length) throw new InvalidDataException("The update exceeds its advertised size.");
            hash.AppendData(buffer.AsSpan(0, chunk));
            await file.WriteAsync(buffer.AsMemory(0, chunk), ct).ConfigureAwait(false);
            // Whole-percent buckets. With length 400,000, the first 131,072 bytes give 32, and
            // later calls report only when the value rises.
            int bucket = (int)(received * 100 / length);
            if (bucket > reported) { progress?.Report(bucket); reported = bucket; }
        }
        // A stream that ends short of the advertised length also fails here. FixedTimeEquals
        // returns false when the checksum has the wrong byte length.
        if (received != length || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), checksum)) throw new InvalidDataException("The update checksum did not match.");
    }

    internal static void StartInstaller(string installer, bool persian)
    {
        var start = new ProcessStartInfo(installer)
        {
            WorkingDirectory = Path.GetDirectoryName(installer)!, UseShellExecute = false,
            ArgumentList = { "/SP-", "/SILENT", "/NORESTART", persian ? "/LANG=persian" : "/LANG=english", "/RENLAZOUPDATE=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }
        };
        // The process is started but not waited on; disposing it only releases the handle.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The installer could not be started.");
    }

    /// <summary>
    /// Only IO and access errors are swallowed; other exceptions still propagate.
    /// </summary>
    internal static void DeleteFile(string path) { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Shape of release.json. Files maps entry names to hex SHA-256 strings.
    /// </summary>
    private sealed record InstallerManifest(string ApplicationId, string Platform, string Architecture, string PackageType,
        string VersionName, int VersionCode, Dictionary<string, string> Files);
}

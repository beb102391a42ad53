using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TelnoNo.Core;

namespace TelnoNo.Windows;

/// <summary>
/// SavedState as JSON, encrypted for the current Windows user.
/// </summary>
internal sealed class ProtectedStateStore(string? path = null) : IStateStore
{
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Name, "state.dat");
    private readonly string path = path ?? DefaultPath;

    /// <summary>
    /// A missing or unreadable file starts a new state.
    /// </summary>
    public SavedState Load()
    {
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedState>(json, Product.Json) ?? new SavedState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return new SavedState();
        }
    }

    /// <summary>
    /// Writes a temporary file and moves it over the old one, so the file is replaced whole.
    /// </summary>
    public void Save(SavedState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state, Product.Json), null, DataProtectionScope.CurrentUser));
        File.Move(temporary, path, true);
    }
}

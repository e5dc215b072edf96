/*
 * Persists a single show-notices flag as JSON under local application data. Load returns the
 * default, with notices shown, when the file is missing, unreadable or holds JSON null. Save
 * swallows every failure.
 */
using System.IO;
using System.Text.Json;

namespace ModelLibrary.App.Services;

internal sealed record LibraryNoticePreference(bool ShowNotices = true);

internal static class LibraryNoticePreferenceStore
{
    internal static readonly string DefaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelLibrary", "library-notices.json");

    internal static LibraryNoticePreference Load(string? filePath = null)
    {
        try
        {
            filePath ??= DefaultPath;
            return !File.Exists(filePath) ? new() : JsonSerializer.Deserialize<LibraryNoticePreference>(File.ReadAllText(filePath)) ?? new();
        }
        catch { return new(); }
    }

    internal static void Save(LibraryNoticePreference preference, string? filePath = null)
    {
        try
        {
            filePath ??= DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temporary = filePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(preference));
            // Because the temporary file is written first, a failed write leaves any existing
            // preferences file untouched.
            File.Move(temporary, filePath, overwrite: true);
        }
        catch { }
    }
}

using System.IO;
using System.Text.Json;

namespace ModelLibrary.App.Updates;

/// <summary>
/// The version the user chose to skip, if any.
/// </summary>
internal sealed record UpdateState(string? SkippedVersion = null);

internal sealed class UpdateStateStore : IUpdateStateStore
{
    private readonly string _filePath;

    internal UpdateStateStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModelLibrary",
            "update-state.json");
    }

    /// <summary>
    /// A missing or unreadable file gives the empty state.
    /// </summary>
    public UpdateState Load()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_filePath)) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    public void Save(UpdateState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Written beside the target and moved over it, so a failed write keeps the old file.
            var temporary = _filePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception) { }
    }
}

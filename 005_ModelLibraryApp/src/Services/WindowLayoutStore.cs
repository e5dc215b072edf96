using System.IO;
using System.Text.Json;

namespace ModelLibrary.App.Services;

/// <summary>Where the main window was and how its panes were split when it last closed.</summary>
internal sealed record MainWindowLayout(
    double Left,
    double Top,
    double Width,
    double Height,
    bool IsMaximized,
    double LibraryWidthRatio,
    double PropertiesWidth,
    bool PropertiesExpanded);

/// <summary>Keeps the main window's layout between runs, beside the other settings files.</summary>
internal static class WindowLayoutStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ModelLibrary",
        "window-layout.json");

    /// <summary>The saved layout, or null when there is none or it cannot be read.</summary>
    internal static MainWindowLayout? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<MainWindowLayout>(File.ReadAllText(FilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    internal static void Save(MainWindowLayout layout)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the target and moved over it, so a half-written file never replaces
            // the previous layout.
            var temporaryPath = FilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(layout));
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
        catch
        {
            // The layout is a convenience; failing to keep it must never interrupt closing.
        }
    }
}

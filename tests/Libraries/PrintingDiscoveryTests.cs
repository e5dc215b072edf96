/*
 * Checks that SlicerDiscoveryService finds slicer executables in a tree of install folders and
 * slicer profiles under the XDG config and data folders. The install roots go to the constructor,
 * a missing folder among them, while the profile roots come from environment variables the test
 * sets and restores in a finally block.
 */
using ModelLibrary.Printing.Slicers;

namespace ModelLibrary.Tests.Printing;

/// <summary>
/// The collection name must match the Collection attribute on PrintingDiscoveryTests, or the tests
/// are not kept apart.
/// </summary>
[CollectionDefinition("Printing: user folders", DisableParallelization = true)]
public sealed class PrintingUserFoldersCollection;

/// <summary>
/// Changes the process's XDG folders while it runs, so it runs alone. Windows' fixed install paths
/// (Program Files with backslash-separated relative paths) are not reachable on Linux; the README says so.
/// </summary>
[Collection("Printing: user folders")]
public sealed class PrintingDiscoveryTests
{
    [Fact]
    public void Installed_slicers_and_their_profiles_are_found_in_a_folder_layout()
    {
        using var temp = new TempDir();
        // Version-named and versioned folders are mixed; the Cura queries expect only the
        // 'UltiMaker Cura/5.8' files, found with the query spelt 'Ultimaker'.
        foreach (var file in new[] { "UltiMaker Cura 5.8/CuraEngine.exe", "UltiMaker Cura/5.8/CuraEngine.exe", "UltiMaker Cura/5.8/UltiMaker-Cura.exe",
                     "Snapmaker Luban 4.9/resources/CuraEngine.exe", "Snapmaker Luban 4.9/resources/LunarSlicer.exe",
                     "Creality Print 6.0/CrealityPrint.exe", "Snapmaker Orca/2.1/Snapmaker Orca.exe" })
            temp.File("programs/" + file, "");
        // A root that does not exist must be passed over without an error.
        var discovery = new SlicerDiscoveryService([temp.File("programs"), temp.File("no such folder")]);

        Assert.Equal([temp.File("programs/UltiMaker Cura/5.8/CuraEngine.exe")], discovery.FindExecutables("Ultimaker Cura"));
        Assert.Equal([temp.File("programs/UltiMaker Cura/5.8/UltiMaker-Cura.exe")], discovery.FindGuiExecutables("Ultimaker Cura"));
        // The order is part of the expectation: LunarSlicer.exe before CuraEngine.exe.
        Assert.Equal(["LunarSlicer.exe", "CuraEngine.exe"], discovery.FindExecutables("Snapmaker Luban").Select(Path.GetFileName));
        Assert.Single(discovery.FindExecutables("Creality Print"));
        Assert.Single(discovery.FindGuiExecutables("Snapmaker Orca"));
        Assert.Empty(discovery.FindExecutables("Unknown Slicer"));

        // Profiles are searched under the user's application-data folders (XDG folders here).
        temp.File("config/OrcaSlicer/user/default/machine/My printer.json", "{}");
        temp.File("data/OrcaSlicer/user/default/process/Fine.json", "{}");
        temp.File("config/OrcaSlicer/user/default/filament/notes.txt", "");
        temp.File("config/PrusaSlicer/printer/MK4.ini", "");
        // Both values are kept, even when null, so the finally block puts them back exactly.
        var saved = (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp.File("config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.File("data"));
        try
        {
            // Files are found under both the config and the data root, and notes.txt is not
            // returned.
            Assert.Equal(["My printer.json", "Fine.json"], discovery.FindProfiles("OrcaSlicer").Select(Path.GetFileName));
            Assert.Equal(["MK4.ini"], discovery.FindProfiles("PrusaSlicer").Select(Path.GetFileName));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved.Item1);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved.Item2);
        }
    }

}

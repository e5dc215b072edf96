/*
 * Finds installed slicer programs and their profile files on disk. Given a slicer name,
 * FindExecutables and FindGuiExecutables check fixed relative paths under a set of program roots.
 * For some slicers they also search nested folders recursively. FindProfiles collects profile
 * files from per-user application data folders. Program roots either come from the constructor or
 * are rebuilt from the standard install folders on each call. Recursive searches go through
 * EnumerateSafe, which caps how many results it returns and turns access and I/O errors into an
 * empty result.
 */
namespace ModelLibrary.Printing.Slicers;

public sealed class SlicerDiscoveryService
{
    /// <summary>
    /// Null means ProgramRoots falls back to the default install folders on every call. A non-null
    /// value is fixed at construction, so folders created later are never seen, and an empty
    /// sequence yields no roots rather than the defaults.
    /// </summary>
    private readonly IReadOnlyList<string>? _programRoots;

    public SlicerDiscoveryService(IEnumerable<string>? programRoots = null)
    {
        // Existence is checked only once, here. Roots that differ only in letter case collapse to
        // the first one given.
        _programRoots = programRoots is null
            ? null
            : programRoots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns existing command-line executables for slicerName, and an empty list for a name with
    /// no entry. Fixed candidates are probed in root order, then candidate order, and hits from the
    /// nested searches are appended after them. Distinct keeps the first occurrence, so fixed-path
    /// hits stay in front. For example, with the root C:\Program Files and "OrcaSlicer", it checks
    /// C:\Program Files\OrcaSlicer\orca-slicer.exe and then C:\Program
    /// Files\OrcaSlicer\OrcaSlicer.exe.
    /// </summary>
    public IReadOnlyList<string> FindExecutables(string slicerName)
    {
        var roots = ProgramRoots();
        string[] relativeCandidates = slicerName switch
        {
            "PrusaSlicer" => new[] { "Prusa3D\\PrusaSlicer\\prusa-slicer-console.exe" },
            "OrcaSlicer" => new[] { "OrcaSlicer\\orca-slicer.exe", "OrcaSlicer\\OrcaSlicer.exe" },
            "Bambu Studio" => new[] { "Bambu Studio\\bambu-studio.exe", "Bambu Studio\\BambuStudio.exe" },
            "Creality Print" => new[] { "Creality\\Creality Print\\CrealityPrint.exe", "Creality Print\\CrealityPrint.exe", "CrealityPrint\\CrealityPrint.exe" },
            "Snapmaker Orca" => new[] { "Snapmaker Orca\\Snapmaker Orca.exe", "Snapmaker Orca\\snapmaker-orca.exe", "Snapmaker\\Snapmaker Orca\\Snapmaker Orca.exe" },
            "Ultimaker Cura" => new[] { "UltiMaker Cura\\CuraEngine.exe" },
            "Snapmaker Luban" => new[] { "Snapmaker Luban\\resources\\CuraEngine.exe", "Snapmaker Luban\\resources\\LunarSlicer.exe", "Snapmaker\\Snapmaker Luban\\resources\\CuraEngine.exe", "Snapmaker\\Snapmaker Luban\\resources\\LunarSlicer.exe" },
            "Anycubic Slicer Next" => new[] { "Anycubic Slicer Next\\AnycubicSlicerNext.exe", "AnycubicSlicerNext\\AnycubicSlicerNext.exe" },
            "Elegoo Slicer" => new[] { "Elegoo Slicer\\ElegooSlicer.exe", "ElegooSlicer\\ElegooSlicer.exe" },
            "Flash Studio" => new[] { "Flash Studio\\FlashStudio.exe", "FlashForge\\Flash Studio\\FlashStudio.exe", "Orca-Flashforge\\orca-flashforge.exe" },
            "QIDI Slicer" => new[] { "QIDI Slicer\\qidi-slicer.exe", "QIDISlicer\\qidi-slicer.exe" },
            _ => Array.Empty<string>()
        };

        var candidates = new List<string>();
        foreach (var root in roots)
        {
            foreach (var relative in relativeCandidates)
            {
                var path = Path.Combine(root, relative);
                if (File.Exists(path))
                    candidates.Add(path);
            }
        }

        // The fixed Cura path covers only the top of the install folder. This recursive search
        // also finds CuraEngine.exe in subfolders, keeping up to 20 per root.
        if (slicerName == "Ultimaker Cura")
        {
            foreach (var nested in roots.Select(path => Path.Combine(path, "UltiMaker Cura")).Where(Directory.Exists))
                candidates.AddRange(EnumerateSafe(nested, "CuraEngine.exe", limit: 20));
        }

        // CrealityRoots yields root\Creality plus top-level folders whose names start with
        // "Creality Print". Each folder that exists is searched recursively, keeping up to 30 hits
        // per folder.
        if (slicerName == "Creality Print")
        {
            foreach (var nested in roots.SelectMany(CrealityRoots).Where(Directory.Exists))
                candidates.AddRange(EnumerateSafe(nested, "CrealityPrint.exe", limit: 30));
        }

        // Each spelling is searched separately with its own cap of 10, so one folder can add up to
        // 20 paths.
        if (slicerName == "Snapmaker Orca")
        {
            foreach (var nested in roots.Select(path => Path.Combine(path, "Snapmaker Orca")).Where(Directory.Exists))
            {
                candidates.AddRange(EnumerateSafe(nested, "Snapmaker Orca.exe", limit: 10));
                candidates.AddRange(EnumerateSafe(nested, "snapmaker-orca.exe", limit: 10));
            }
        }

        // Within each folder, LunarSlicer.exe hits come before CuraEngine.exe hits.
        // SnapmakerLubanRoots can yield the same folder twice, because root\Snapmaker Luban also
        // matches the "Snapmaker Luban*" pattern. The resulting duplicate paths are removed by the
        // final Distinct.
        if (slicerName == "Snapmaker Luban")
        {
            foreach (var nested in roots.SelectMany(SnapmakerLubanRoots).Where(Directory.Exists))
            {
                candidates.AddRange(EnumerateSafe(nested, "LunarSlicer.exe", limit: 20));
                candidates.AddRange(EnumerateSafe(nested, "CuraEngine.exe", limit: 20));
            }
        }

        // Fixed candidates and recursive searches can find the same file, so duplicates are
        // removed ignoring case.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Mirrors FindExecutables but looks for the desktop programs. PrusaSlicer maps to
    /// prusa-slicer.exe instead of the console build, and Snapmaker Luban maps to its main program
    /// instead of the engines under resources. "Ultimaker Cura" has no fixed entry here, so it is
    /// found only through the recursive search for UltiMaker-Cura.exe.
    /// </summary>
    public IReadOnlyList<string> FindGuiExecutables(string slicerName)
    {
        var roots = ProgramRoots();
        string[] relativeCandidates = slicerName switch
        {
            "PrusaSlicer" => new[] { "Prusa3D\\PrusaSlicer\\prusa-slicer.exe" },
            "OrcaSlicer" => new[] { "OrcaSlicer\\orca-slicer.exe", "OrcaSlicer\\OrcaSlicer.exe" },
            "Bambu Studio" => new[] { "Bambu Studio\\bambu-studio.exe", "Bambu Studio\\BambuStudio.exe" },
            "Creality Print" => new[] { "Creality\\Creality Print\\CrealityPrint.exe", "Creality Print\\CrealityPrint.exe", "CrealityPrint\\CrealityPrint.exe" },
            "Snapmaker Orca" => new[] { "Snapmaker Orca\\Snapmaker Orca.exe", "Snapmaker Orca\\snapmaker-orca.exe", "Snapmaker\\Snapmaker Orca\\Snapmaker Orca.exe" },
            "Snapmaker Luban" => new[] { "Snapmaker Luban\\Snapmaker Luban.exe", "Snapmaker\\Snapmaker Luban\\Snapmaker Luban.exe" },
            "Anycubic Slicer Next" => new[] { "Anycubic Slicer Next\\AnycubicSlicerNext.exe", "AnycubicSlicerNext\\AnycubicSlicerNext.exe" },
            "Elegoo Slicer" => new[] { "Elegoo Slicer\\ElegooSlicer.exe", "ElegooSlicer\\ElegooSlicer.exe" },
            "Flash Studio" => new[] { "Flash Studio\\FlashStudio.exe", "FlashForge\\Flash Studio\\FlashStudio.exe", "Orca-Flashforge\\orca-flashforge.exe" },
            "QIDI Slicer" => new[] { "QIDI Slicer\\qidi-slicer.exe", "QIDISlicer\\qidi-slicer.exe" },
            _ => Array.Empty<string>()
        };

        // Materialized with ToList so that the nested-search hits below can be appended.
        var candidates = roots
            .SelectMany(root => relativeCandidates.Select(relative => Path.Combine(root, relative)))
            .Where(File.Exists)
            .ToList();

        if (slicerName == "Ultimaker Cura")
        {
            foreach (var nested in roots.Select(path => Path.Combine(path, "UltiMaker Cura")).Where(Directory.Exists))
                candidates.AddRange(EnumerateSafe(nested, "UltiMaker-Cura.exe", limit: 20));
        }

        if (slicerName == "Creality Print")
        {
            foreach (var nested in roots.SelectMany(CrealityRoots).Where(Directory.Exists))
                candidates.AddRange(EnumerateSafe(nested, "CrealityPrint.exe", limit: 30));
        }

        if (slicerName == "Snapmaker Luban")
        {
            foreach (var nested in roots.Select(path => Path.Combine(path, "Snapmaker Luban")).Where(Directory.Exists))
                candidates.AddRange(EnumerateSafe(nested, "Snapmaker Luban.exe", limit: 10));
        }

        if (slicerName == "Snapmaker Orca")
        {
            foreach (var nested in roots.Select(path => Path.Combine(path, "Snapmaker Orca")).Where(Directory.Exists))
            {
                candidates.AddRange(EnumerateSafe(nested, "Snapmaker Orca.exe", limit: 10));
                candidates.AddRange(EnumerateSafe(nested, "snapmaker-orca.exe", limit: 10));
            }
        }

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Searches per-slicer folders under roaming and local application data recursively. Unlike the
    /// executable lookups, the result is sorted ignoring case rather than kept in discovery order.
    /// </summary>
    public IReadOnlyList<string> FindProfiles(string slicerName)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] roots = slicerName switch
        {
            "PrusaSlicer" => new[] { Path.Combine(appData, "PrusaSlicer") },
            "OrcaSlicer" => new[] { Path.Combine(appData, "OrcaSlicer"), Path.Combine(local, "OrcaSlicer") },
            "Bambu Studio" => new[] { Path.Combine(appData, "BambuStudio"), Path.Combine(local, "BambuStudio") },
            "Snapmaker Orca" => new[]
            {
                Path.Combine(appData, "SnapmakerOrca"),
                Path.Combine(appData, "Snapmaker Orca"),
                Path.Combine(local, "SnapmakerOrca"),
                Path.Combine(local, "Snapmaker Orca")
            },
            "Ultimaker Cura" => new[] { Path.Combine(appData, "cura") },
            "Creality Print" => new[]
            {
                Path.Combine(appData, "Creality", "Creality Print"),
                Path.Combine(appData, "CrealityPrint"),
                Path.Combine(appData, "Creality Print"),
                Path.Combine(local, "CrealityPrint"),
                Path.Combine(local, "Creality Print")
            },
            "Snapmaker Luban" => new[]
            {
                Path.Combine(appData, "snapmaker-luban"),
                Path.Combine(appData, "Snapmaker Luban"),
                Path.Combine(local, "snapmaker-luban"),
                Path.Combine(local, "Snapmaker Luban")
            },
            "Anycubic Slicer Next" => new[] { Path.Combine(appData, "AnycubicSlicerNext"), Path.Combine(local, "AnycubicSlicerNext") },
            "Elegoo Slicer" => new[] { Path.Combine(appData, "ElegooSlicer"), Path.Combine(local, "ElegooSlicer") },
            "Flash Studio" => new[]
            {
                Path.Combine(appData, "FlashStudio"),
                Path.Combine(local, "FlashStudio"),
                Path.Combine(appData, "OrcaFlashforge"),
                Path.Combine(local, "OrcaFlashforge")
            },
            "QIDI Slicer" => new[] { Path.Combine(appData, "QIDISlicer"), Path.Combine(local, "QIDISlicer") },
            _ => Array.Empty<string>()
        };

        // PrusaSlicer profiles are matched as *.ini and every other slicer's as *.json. Each root
        // and pattern pair keeps at most 500 files, so PrusaSlicer's single root yields at most
        // 500.
        var patterns = slicerName == "PrusaSlicer" ? new[] { "*.ini" } : new[] { "*.json" };
        return roots.Where(Directory.Exists)
            .SelectMany(root => patterns.SelectMany(pattern => EnumerateSafe(root, pattern, limit: 500)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Directory.EnumerateFiles is lazy, so errors can surface while iterating. ToArray runs the
    /// whole walk inside the try so those errors are caught here. Take stops the walk once limit
    /// files are found. A failure anywhere in the walk discards everything from that root,
    /// including files found before it. Exceptions other than UnauthorizedAccessException and
    /// IOException propagate to the caller.
    /// </summary>
    private static IEnumerable<string> EnumerateSafe(string root, string pattern, int limit)
    {
        try
        {
            return Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).Take(limit).ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The default list is rebuilt and checked for existence on every call. Distinct removes a
    /// folder that two special folders resolve to.
    /// </summary>
    private IEnumerable<string> ProgramRoots() => _programRoots ?? new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
    }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// C# does not allow yield inside a try that has a catch, so matches are collected into an
    /// array first. Because this is an iterator, root\Creality is yielded before the enumeration
    /// runs. If the enumeration fails, the sequence ends with only that path. At most 20 matching
    /// folders are added, and callers drop any that do not exist.
    /// </summary>
    private static IEnumerable<string> CrealityRoots(string root)
    {
        yield return Path.Combine(root, "Creality");
        string[] crealityRoots;
        try
        {
            crealityRoots = Directory.EnumerateDirectories(root, "Creality Print*", SearchOption.TopDirectoryOnly).Take(20).ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }
        catch (IOException)
        {
            yield break;
        }

        foreach (var crealityRoot in crealityRoots)
            yield return crealityRoot;
    }

    /// <summary>
    /// Yields the two fixed Luban locations first, then up to 20 top-level "Snapmaker Luban*"
    /// folders. If listing root fails, only the fixed paths are yielded.
    /// </summary>
    private static IEnumerable<string> SnapmakerLubanRoots(string root)
    {
        yield return Path.Combine(root, "Snapmaker Luban");
        yield return Path.Combine(root, "Snapmaker", "Snapmaker Luban");
        string[] snapmakerRoots;
        try
        {
            snapmakerRoots = Directory.EnumerateDirectories(root, "Snapmaker Luban*", SearchOption.TopDirectoryOnly).Take(20).ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }
        catch (IOException)
        {
            yield break;
        }

        foreach (var snapmakerRoot in snapmakerRoots)
            yield return snapmakerRoot;
    }
}

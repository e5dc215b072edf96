using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace ModelLibrary.Tests.Printing;

/// <summary>A temporary folder for one test, removed afterwards.</summary>
internal sealed class PrintingTemp : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ml-printing-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Combine(params string[] parts) => Path.Combine([Root, .. parts]);

    public string Write(string name, string text)
    {
        var path = Combine(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A binary STL box of the given size with its minimum corner at the origin.</summary>
    public string Stl(string name, float x, float y, float z)
    {
        float[][] corners = [[0, 0, 0], [x, 0, 0], [x, y, 0], [0, y, 0], [0, 0, z], [x, 0, z], [x, y, z], [0, y, z]];
        int[] faces = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7];
        using var writer = new BinaryWriter(File.Create(Combine(name)));
        writer.Write(new byte[80]);
        writer.Write(faces.Length / 3);
        for (var face = 0; face < faces.Length; face += 3)
        {
            writer.Write(0f); writer.Write(0f); writer.Write(0f);
            for (var corner = 0; corner < 3; corner++)
                foreach (var value in corners[faces[face + corner]]) writer.Write(value);
            writer.Write((short)0);
        }
        return Combine(name);
    }

    /// <summary>
    /// A 3MF with one tetrahedron object per colour, each coloured by its own base material, the
    /// second one moved 30 mm along X.
    /// </summary>
    public string ThreeMf(string name, params string[] colors)
    {
        var model = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><basematerials id=\"1\">");
        foreach (var color in colors) model.Append($"<base name=\"{color}\" displaycolor=\"{color}\"/>");
        model.Append("</basematerials>");
        for (var index = 0; index < colors.Length; index++)
            model.Append($"<object id=\"{index + 2}\" type=\"model\" pid=\"1\" pindex=\"{index}\"><mesh><vertices><vertex x=\"0\" y=\"0\" z=\"0\"/><vertex x=\"10\" y=\"0\" z=\"0\"/><vertex x=\"0\" y=\"10\" z=\"0\"/><vertex x=\"0\" y=\"0\" z=\"10\"/></vertices>"
                + "<triangles><triangle v1=\"0\" v2=\"2\" v3=\"1\"/><triangle v1=\"0\" v2=\"1\" v3=\"3\"/><triangle v1=\"1\" v2=\"2\" v3=\"3\"/><triangle v1=\"2\" v2=\"0\" v3=\"3\"/></triangles></mesh></object>");
        model.Append("</resources><build>");
        for (var index = 0; index < colors.Length; index++)
            model.Append($"<item objectid=\"{index + 2}\" transform=\"1 0 0 0 1 0 0 0 1 {index * 30} 0 0\"/>");
        model.Append("</build></model>");
        var path = Combine(name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string entryName, string text)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
            writer.Write(text);
        }
        Entry("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
        Entry("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
        Entry("3D/3dmodel.model", model.ToString());
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class PrintingStubs
{
    /// <summary>The checkout's stubs/ folder, found above the test binaries.</summary>
    public static string Folder { get; } = Find();

    public static string Slicer => Path.Combine(Folder, "slicer.py");

    private static string Find()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "stubs", "printer_server.py"))) return Path.Combine(directory.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ was not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>The printer stand-in (stubs/printer_server.py), started on a free loopback port.</summary>
internal sealed class PrinterStandIn : IDisposable
{
    private readonly Process _process;

    public PrinterStandIn(string storage, string apiKey = "", double pairDelaySeconds = 1)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(PrintingStubs.Folder, "printer_server.py"), "--storage", storage, "--api-key", apiKey, "--pair-delay", pairDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The printer stand-in did not start.");
        Address = "http://127.0.0.1:" + line.Split(' ')[1];
        Storage = storage;
    }

    public string Address { get; }
    public string Storage { get; }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

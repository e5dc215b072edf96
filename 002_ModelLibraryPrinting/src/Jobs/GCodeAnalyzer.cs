/*
 * Reads print metadata from a sliced G-code file in one streaming pass. Slicer header comments
 * supply print time, filament, layer and bound values. M104/M109/M140/M190 lines supply nozzle and
 * bed targets, and G0/G1 moves widen the X, Y and Z extents. Each header field keeps the first
 * value found, while moves keep stretching the extents. Files with a .3mf or .bgcode extension are
 * not read, and only their size is reported.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ModelLibrary.Printing.Jobs;

public sealed record GCodeMetadata(
    string FilePath,
    long SizeBytes,
    TimeSpan? EstimatedPrintTime,
    double? FilamentLengthMm,
    double? FilamentWeightGrams,
    int? LayerCount,
    double? LayerHeightMm,
    double? NozzleTemperatureC,
    double? BedTemperatureC,
    double? MinX,
    double? MaxX,
    double? MinY,
    double? MaxY,
    double? MaxZ)
{
    /// <summary>
    /// Width is null unless both X bounds are known; MinX 5 and MaxX 205 give 200.
    /// </summary>
    public double? WidthMm => MinX is { } min && MaxX is { } max ? max - min : null;

    public double? DepthMm => MinY is { } min && MaxY is { } max ? max - min : null;
}

public static partial class GCodeAnalyzer
{
    public static async Task<GCodeMetadata> AnalyzeAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The sliced print file was not found.", path);

        var info = new FileInfo(path);
        // The extension check ignores case, and for these formats every parsed field stays null
        // without the file being opened.
        if (Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(path).Equals(".bgcode", StringComparison.OrdinalIgnoreCase))
        {
            return new GCodeMetadata(path, info.Length,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        TimeSpan? estimated = null;
        double? filamentMm = null;
        double? filamentGrams = null;
        double? layerHeight = null;
        double? nozzle = null;
        double? bed = null;
        double? minX = null;
        double? maxX = null;
        double? minY = null;
        double? maxY = null;
        double? maxZ = null;
        int? layers = null;

        using var reader = new StreamReader(path);
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var trimmed = line.Trim();

            // Comment lines feed only the header parsers and then skip the temperature and move
            // checks; ??= keeps the first value of each key, so later repeats of a key are
            // ignored.
            if (trimmed.StartsWith(';'))
            {
                estimated ??= ParseDuration(trimmed);
                filamentMm ??= ParseNumber(trimmed, "filament used [mm]");
                filamentGrams ??= ParseNumber(trimmed, "filament used [g]");
                layerHeight ??= ParseNumber(trimmed, "layer_height") ?? ParseNumber(trimmed, "layer height");
                layers ??= ParseInteger(trimmed, "total layer number") ?? ParseInteger(trimmed, "layer_count");
                // A bound read here is only a starting value, and moves still extend it; once a
                // move has set the same bound, later comment values are ignored because ??=
                // assigns only while the value is null.
                minX ??= ParseNumber(trimmed, "minx");
                maxX ??= ParseNumber(trimmed, "maxx");
                minY ??= ParseNumber(trimmed, "miny");
                maxY ??= ParseNumber(trimmed, "maxy");
                maxZ ??= ParseNumber(trimmed, "maxz");
                continue;
            }

            var temperature = TemperatureRegex().Match(trimmed);
            // Group 1 is the M code and group 2 the first S parameter after it, so "M104 S210"
            // sets the nozzle to 210 and "M190 S60" sets the bed to 60; only the first target of
            // each kind is kept.
            if (temperature.Success && double.TryParse(temperature.Groups[2].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var target))
            {
                var code = temperature.Groups[1].Value;
                if (code is "104" or "109")
                    nozzle ??= target;
                else
                    bed ??= target;
            }

            if (!trimmed.StartsWith("G0", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("G1", StringComparison.OrdinalIgnoreCase))
                continue;

            // Each axis word must start the line or follow whitespace, so in "G1 X10.5 Y-2 E0.3" X
            // gives 10.5 and Y gives -2, while E is not matched.
            foreach (Match match in AxisValueRegex().Matches(trimmed))
            {
                if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    continue;

                switch (char.ToUpperInvariant(match.Groups[1].Value[0]))
                {
                    case 'X':
                        minX = Math.Min(minX ?? value, value);
                        maxX = Math.Max(maxX ?? value, value);
                        break;
                    case 'Y':
                        minY = Math.Min(minY ?? value, value);
                        maxY = Math.Max(maxY ?? value, value);
                        break;
                    // Only the highest Z is tracked; no lower Z bound is kept.
                    case 'Z':
                        maxZ = Math.Max(maxZ ?? value, value);
                        break;
                }
            }
        }

        return new GCodeMetadata(path, info.Length, estimated, filamentMm, filamentGrams, layers, layerHeight,
            nozzle, bed, minX, maxX, minY, maxY, maxZ);
    }

    private static double? ParseNumber(string line, string key)
    {
        var index = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        // The key must start a word, so "layer_height" is not read from "first_layer_height".
        while (index > 0 && (char.IsLetterOrDigit(line[index - 1]) || line[index - 1] == '_'))
            index = line.IndexOf(key, index + 1, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;

        // Only the text after the key is searched, and an = or : directly before the first number
        // is consumed with it, so "; filament used [mm] = 1234.5" yields 1234.5; a line with no
        // number yields null.
        var match = NumberRegex().Match(line[(index + key.Length)..]);
        var raw = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        return match.Success && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Math.Round rounds halves to even by default, so 12.6 gives 13 and 12.5 gives 12.
    /// </summary>
    private static int? ParseInteger(string line, string key) => ParseNumber(line, key) is { } value
        ? (int)Math.Round(value)
        : null;

    private static TimeSpan? ParseDuration(string line)
    {
        // Only lines naming an estimated time are parsed, and every other line returns null before
        // any unit search.
        if (!line.Contains("estimated printing time", StringComparison.OrdinalIgnoreCase) &&
            !line.Contains("estimated_print_time", StringComparison.OrdinalIgnoreCase))
            return null;

        var days = ParseUnit(line, 'd');
        var hours = ParseUnit(line, 'h');
        var minutes = ParseUnit(line, 'm');
        var seconds = ParseUnit(line, 's');
        // Example: "1d 1h 2m 3s" gives 86400 + 3600 + 120 + 3 = 90123 seconds. A missing unit
        // counts as zero, and a total of zero yields null.
        var total = days * 86400L + hours * 3600 + minutes * 60 + seconds;
        return total > 0 ? TimeSpan.FromSeconds(total) : null;
    }

    private static int ParseUnit(string line, char unit)
    {
        // The unit letter must not be followed by another letter, so "2m" counts but "10 min" does
        // not, and the first matching number on the line wins.
        var match = Regex.Match(line, $@"(?<value>\d+)\s*{unit}(?![a-z])", RegexOptions.IgnoreCase);
        return match.Success ? int.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture) : 0;
    }

    [GeneratedRegex(@"(?:=|:)\s*(-?\d+(?:\.\d+)?)|(-?\d+(?:\.\d+)?)", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"(?:^|\s)([XYZ])(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AxisValueRegex();

    [GeneratedRegex(@"^M(104|109|140|190)\b.*?\bS(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TemperatureRegex();
}

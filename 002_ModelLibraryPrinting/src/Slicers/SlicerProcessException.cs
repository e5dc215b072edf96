namespace ModelLibrary.Printing.Slicers;

/// <summary>
/// A slicer run that ended with a non-zero exit code; it keeps what the diagnostic report needs.
/// </summary>
public sealed class SlicerProcessException : Exception
{
    public SlicerProcessException(int exitCode, IReadOnlyList<string> arguments, string standardOutput, string standardError)
        : base($"The slicer exited with code {exitCode}. {LastLine(standardError)}".Trim())
    {
        ExitCode = exitCode;
        Arguments = arguments;
        StandardOutput = standardOutput;
        StandardError = standardError;
    }

    public int ExitCode { get; }
    public IReadOnlyList<string> Arguments { get; }
    public string StandardOutput { get; }
    public string StandardError { get; }

    /// <summary>
    /// The last non-blank line of the error output, where slicers put the reason they stopped.
    /// </summary>
    private static string LastLine(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;
}

/*
 * Named slicer contract: slices a model for a printer profile into an output path.
 */
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Slicers;

public interface ISlicerAdapter
{
    string Name { get; }
    Task<string> SliceAsync(PrinterProfile profile, string modelPath, string outputPath, CancellationToken cancellationToken = default);
}

/*
 * Maps a slicer name to a new adapter by exact, case-sensitive match. Any other value, including a
 * name with different casing or null, falls through to CustomSlicerAdapter, which then needs an
 * arguments template.
 */
using ModelLibrary.Printing.Profiles;
using Microsoft.Win32;

namespace ModelLibrary.Printing.Slicers;

public static class SlicerAdapterFactory
{
    public static ISlicerAdapter Create(string slicerName)
    {
        return slicerName switch
        {
            "PrusaSlicer" => new PrusaSlicerAdapter(),
            "OrcaSlicer" => new OrcaSlicerAdapter(),
            "Bambu Studio" => new BambuStudioAdapter(),
            "Ultimaker Cura" => new CuraEngineAdapter(),
            "Creality Print" => new CrealityPrintAdapter(),
            "Snapmaker Orca" => new SnapmakerOrcaAdapter(),
            "Snapmaker Luban" => new SnapmakerLubanAdapter(),
            "Anycubic Slicer Next" => new AnycubicSlicerNextAdapter(),
            "Elegoo Slicer" => new ElegooSlicerAdapter(),
            "Flash Studio" => new FlashForgeFlashStudioAdapter(),
            "QIDI Slicer" => new QidiSlicerAdapter(),
            _ => new CustomSlicerAdapter()
        };
    }
}

/*
 * Returns an equipment icon cut from an embedded image strip of three equal-width icons, choosing
 * the slice from the equipment's printer and scanner flags. Near-white gray pixels are made
 * transparent, and each result is cached per kind under a lock.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RemotePrintScan.Agent.Core;
namespace RemotePrintScan.Agent.Setup;

internal static class EquipmentIconLoader
{
    private const string ResourceName =
        "RemotePrintScan.Agent.Setup.equipment-icons.png";
    private const int IconCount = 3;
    private static readonly object Sync = new();
    private static readonly Dictionary<EquipmentKind, Image> Cache = new();

    public static Image? Get(InstalledEquipmentSummary equipment)
    {
        var kind = EquipmentKindFor(equipment);
        lock (Sync)
        {
            if (Cache.TryGetValue(kind, out var cached))
                return cached;
            using var stream =
                Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ResourceName);
            // A missing resource caches nothing, so later calls try again.
            if (stream == null)
                return null;
            using var image = new Bitmap(stream);
            // Integer division splits the strip evenly. For example, a 96-pixel strip gives
            // 32-pixel icons, so Scanner (value 2) starts at x=64.
            var iconWidth = image.Width / IconCount;
            var source = new Rectangle((int)kind * iconWidth, 0,
                iconWidth, image.Height);
            // The 32-bit ARGB copy can hold transparency and outlives the disposed source bitmap.
            var cropped = image.Clone(source,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            RemoveNeutralBackdrop(cropped);
            Cache[kind] = cropped;
            return cropped;
        }
    }

    private static EquipmentKind EquipmentKindFor(
        InstalledEquipmentSummary equipment)
    {
        // Equipment with neither a printer nor a scanner falls through to Scanner.
        if (equipment.HasPrinter)
            return equipment.HasScanner
                ? EquipmentKind.Multifunction : EquipmentKind.Printer;
        return EquipmentKind.Scanner;
    }

    private static void RemoveNeutralBackdrop(Bitmap bitmap)
    {
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                var minimum = Math.Min(
                    pixel.R, Math.Min(pixel.G, pixel.B));
                var maximum = Math.Max(
                    pixel.R, Math.Max(pixel.G, pixel.B));
                // For example, (240,236,244) is cleared, while (240,230,244) is kept because its
                // spread is 14.
                if (minimum >= 232 && maximum - minimum <= 8)
                    bitmap.SetPixel(x, y, Color.Transparent);
            }
        }
    }

    /// <summary>
    /// The enum values must match the left-to-right order of the icons in the strip.
    /// </summary>
    private enum EquipmentKind
    {
        Multifunction,
        Printer,
        Scanner
    }
}

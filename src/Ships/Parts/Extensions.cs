/*
 * Small helpers for the parts code: a flag-mask test, a forwarder to the part debugger, and
 * RotateFlip, which mirrors and rotates an 8-bit AdjacencyFlags value.
 */
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts;

internal static class Extensions
{
    /// <summary>Whether every flag of mask is set.</summary>
    public static bool AllSet<T>(this T flags, T mask) where T : struct, System.Enum => flags.HasFlag(mask);

    /// <summary>
    /// The part debugger's expandable line for a component that another component links to, null
    /// or not.
    /// </summary>
    public static void DoExpandableComponentGui(this QuickGui gui, object? component, string? prefix = null)
        => PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)component, prefix);

    /// <summary>
    /// Optionally mirrors the eight flag bits and then rotates them left by two bits per rot step,
    /// wrapping around.
    /// </summary>
    public static AdjacencyFlags RotateFlip(this AdjacencyFlags flags, int rot, bool flipX)
    {
        var byteFlags = (byte)flags;

        // The mirror swaps bit 0 with bit 2, bit 3 with bit 7, and bit 4 with bit 6, and keeps
        // bits 1 and 5 in place. For example, 0b00000001 becomes 0b00000100.
        if (flipX)
            byteFlags = (byte)(
                          (byteFlags & 0b00000001) << 2 |
                          (byteFlags & 0b00000100) >> 2 |
                          (byteFlags & 0b10000000) >> 4 |
                          (byteFlags & 0b00001000) << 4 |
                          (byteFlags & 0b01000000) >> 2 |
                          (byteFlags & 0b00010000) << 2 |
                          byteFlags & 0b00100010
                          );

        // The rotation is done as a wraparound left shift on a byte. For rot 1, 0b10000001 gives
        // <<2 = 0b00000100 after the byte cast and >>6 = 0b00000010, so the result is 0b00000110.
        // For rot 0, the >>8 term is 0 and the flags come back unchanged.
        var rotBits = rot * 2;
        byteFlags = (byte)(
            byteFlags << rotBits |
            byteFlags >> (8 - rotBits));
        return (AdjacencyFlags)byteFlags;
    }
}

using System.Runtime.InteropServices;

namespace zentalin
{
    /// <summary>
    /// Type of the file the program data came from.
    /// </summary>
    public enum TFileType
    {
        UNK_FILE,
        HEX_FILE,
        SREC_FILE,
        ZENTALIN_FILE
    }

    /// <summary>
    /// A 16-bit word and its two bytes, _b1 high and _b0 low.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct UValue
    {
        [FieldOffset(0)] public ushort _w0;
        [FieldOffset(0)] public byte _b0;
        [FieldOffset(1)] public byte _b1;
    }
}

/*
 * Converts a hexadecimal string into bytes, two characters per byte, by looking each character up
 * in a shared table and throwing ArgumentException for any character the table lacks.
 */
using System.Linq;

internal static class CharCodeConverter
{
    private static readonly Dictionary<char, byte> _hexMap =
        "0123456789ABCDEFabcdef".Select((c, i) => new { Char = c, Value = (byte) i })
            .ToDictionary(a => a.Char, a => a.Value);

    public static byte[]? ToByteArray(string? hex)
    {
        if (hex == null)
        {
            return null;
        }

        var bytes = new byte[hex.Length / 2];
        // An odd trailing character is skipped, and "1F" gives (1 << 4) | 15 = 31.
        for (var i = 0; i + 1 < hex.Length; i += 2)
        {
            bytes[i / 2] = (byte) ((GetHexByte(hex[i]) << 4) | GetHexByte(hex[i + 1]));
        }

        return bytes;
    }

    private static byte GetHexByte(char c)
    {
        if (!_hexMap.TryGetValue(char.ToUpper(c), out var x))
        {
            throw new ArgumentException($"Invalid Hex Character '{c}'", nameof(c));
        }

        return x;
    }
}

/*
 * Renders a 16-byte UUID as 8-4-4-4-12 lowercase hex, printing bytes in array order with no
 * per-field byte swapping, so bytes 0x01 to 0x10 give 01020304-0506-0708-090a-0b0c0d0e0f10.
 */
namespace BMS.Desktop.Core.Can;

/// <summary>
/// Formats a 16-byte manufacturer UUID for display as lowercase hyphenated text (8-4-4-4-12).
/// </summary>
public static class CanGetUuidFormat
{
    public const string NilLower = "00000000-0000-0000-0000-000000000000";

    public static string ToLowerHyphenated(byte[]? uuidBytes)
    {
        // A null array or any length other than 16 returns NilLower rather than throwing.
        if (uuidBytes is null || uuidBytes.Length != 16)
        {
            return NilLower;
        }

        return $"{uuidBytes[0]:x2}{uuidBytes[1]:x2}{uuidBytes[2]:x2}{uuidBytes[3]:x2}" +
               $"-{uuidBytes[4]:x2}{uuidBytes[5]:x2}" +
               $"-{uuidBytes[6]:x2}{uuidBytes[7]:x2}" +
               $"-{uuidBytes[8]:x2}{uuidBytes[9]:x2}" +
               $"-{uuidBytes[10]:x2}{uuidBytes[11]:x2}{uuidBytes[12]:x2}{uuidBytes[13]:x2}{uuidBytes[14]:x2}{uuidBytes[15]:x2}";
    }
}

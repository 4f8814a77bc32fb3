/*
 * Validates MAC address text for Wake-on-LAN. TryNormalize drops '-', '.' and ':' separators and
 * requires exactly twelve hex digits. It rejects all-zero, broadcast and multicast addresses and
 * returns the digits in uppercase with no separators. ToDisplay then turns that form back into
 * colon-separated pairs.
 */
namespace Norvaro.Shared.Networking;

public static class MacAddressUtility
{
    /// <summary>
    /// Aceita apenas endereços MAC reais e unicast. Evita enviar endereços nulos,
    /// broadcast ou multicast para o Wake-on-LAN.
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Twelve hex digits make six bytes. The bound check below makes a thirteenth digit return
        // false instead of writing past the buffer.
        Span<char> hexadecimalCharacters = stackalloc char[12];
        var written = 0;

        foreach (var character in value.Trim())
        {
            if (character is '-' or '.' or ':')
            {
                continue;
            }

            if (!Uri.IsHexDigit(character) || written >= hexadecimalCharacters.Length)
            {
                return false;
            }

            hexadecimalCharacters[written++] = char.ToUpperInvariant(character);
        }

        if (written != hexadecimalCharacters.Length)
        {
            return false;
        }

        var bytes = Convert.FromHexString(hexadecimalCharacters);
        // The low bit of the first byte marks a group address. For example, "01-00-5E-00-00-01"
        // starts with 0x01 and is rejected here.
        if (bytes.All(static valueByte => valueByte == 0)
            || bytes.All(static valueByte => valueByte == byte.MaxValue)
            || (bytes[0] & 1) != 0)
        {
            return false;
        }

        normalized = new string(hexadecimalCharacters);
        return true;
    }

    /// <summary>
    /// Expects TryNormalize output, so "A1B2C3D4E5F6" becomes "A1:B2:C3:D4:E5:F6". An odd-length
    /// input silently drops its last character.
    /// </summary>
    public static string ToDisplay(string normalized)
        => string.Join(
            ":",
            Enumerable.Range(0, normalized.Length / 2)
                .Select(index => normalized.Substring(index * 2, 2)));
}

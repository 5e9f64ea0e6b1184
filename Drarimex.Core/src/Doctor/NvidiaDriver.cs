/*
 * Reads NVIDIA's own release number out of the version Windows gives its driver: the last five
 * digits of the last two fields, as three and two.
 */
namespace Drarimex.Core.Doctor;

public static class NvidiaDriver
{
    /// <summary>"32.0.15.6094" gives "560.94"; blank or unreadable input gives null.</summary>
    public static string? Release(string? windowsVersion)
    {
        var parts = windowsVersion?.Trim().Split('.');
        if (parts is not { Length: 4 } || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit)))
            return null;
        // The last field is padded to four digits: "32.0.15.0815" and "32.0.15.815" are one driver.
        var digits = parts[2] + parts[3].PadLeft(4, '0');
        var release = digits[^5..];
        return $"{release[..3]}.{release[3..]}";
    }
}

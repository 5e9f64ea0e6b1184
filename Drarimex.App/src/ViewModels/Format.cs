/*
 * Turns raw values into short display text. Hardware names are trimmed with source-generated
 * regexes applied in a fixed order. Sizes are scaled to one unit, times become rough relative
 * phrases, and small numbers become words or Roman numerals.
 */
using System;
using System.Text.RegularExpressions;
using Drarimex.Core.Hardware;

namespace Drarimex.App.ViewModels;

internal static partial class Format
{
    /// <summary>Intel and AMD pad their names with more than they are called, e.g.
    /// "AMD Ryzen 7 7800X3D 8-Core Processor", which is too long for a card.</summary>
    public static string CpuName(string raw)
    {
        // Trade marks go first so the vendor words become plain words followed by one space. In
        // the example above, the vendor word goes, then "8-Core", then " Processor", leaving the
        // model name and number.
        var s = TradeMarks().Replace(raw, "");
        s = s.Replace("AMD ", "").Replace("Intel Core ", "Core ").Replace("Intel ", "");
        s = CoreCount().Replace(s, ""); // "10-Core"
        s = Generation().Replace(s, ""); // 12th Gen
        s = s.Replace(" Processor", "").Replace(" CPU", "");
        s = At().Replace(s, ""); // "@ 3.0GHz"
        return Spaces().Replace(s, " ").Trim();
    }

    public static string GpuName(string raw)
        => Spaces().Replace(TradeMarks().Replace(raw, "").Replace("NVIDIA ", "").Replace("AMD ", ""), " ").Trim();

    /// <summary>
    /// Uses 1000 GB per TB: 1500 gives "1.5 TB", and 512 gives "512 GB".
    /// </summary>
    public static string Size(double gb) => gb >= 1000 ? $"{Math.Round(gb / 1000, 1):0.#} TB" : $"{gb:0} GB";

    /// <summary>A byte count in the largest unit it reaches: GB, MB, KB or bytes.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0} KB",
        _ => $"{bytes} bytes"
    };

    public static string Media(DriveMedia m) => m switch { DriveMedia.Nvme => "NVMe", DriveMedia.Ssd => "SSD", DriveMedia.Hdd => "hard drive", _ => "drive" };

    /// <summary>
    /// Negative spans show "0 s". 90 seconds gives "1 min", and 3725 seconds gives "1 h 2 min".
    /// </summary>
    public static string Duration(TimeSpan t) => t.TotalMinutes < 1 ? $"{Math.Max(0, (int)t.TotalSeconds)} s" : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min" : $"{(int)t.TotalHours} h {t.Minutes} min";

    public static string Ago(DateTimeOffset when)
    {
        var ago = DateTimeOffset.Now - when;
        // Anything a day old or more shows only the day and month name.
        return ago.TotalSeconds < 60 ? "just now" : ago.TotalMinutes < 2 ? "a minute ago" : ago.TotalMinutes < 60 ? $"{(int)ago.TotalMinutes} minutes ago"
            : ago.TotalHours < 2 ? "an hour ago" : ago.TotalHours < 24 ? $"{(int)ago.TotalHours} hours ago" : when.ToString("d MMMM");
    }

    public static string Numeral(int n)
    {
        // Small Roman numerals, enough for a short list.
        var vals = new[] { (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") };
        var s = "";
        // Takes the largest value that fits, again and again: 14 becomes "x" + "iv", so "xiv.".
        // Zero gives just ".".
        foreach (var (v, sym) in vals) while (n >= v) { s += sym; n -= v; }
        return s + ".";
    }

    public static string Count(int n) => n switch { 0 => "No", 1 => "One", 2 => "Two", 3 => "Three", 4 => "Four", 5 => "Five", 6 => "Six", 7 => "Seven", 8 => "Eight", 9 => "Nine", _ => n.ToString() };

    [GeneratedRegex(@"\((R|TM|C)\)", RegexOptions.IgnoreCase)] private static partial Regex TradeMarks();
    [GeneratedRegex(@"\b\d+-Core\b", RegexOptions.IgnoreCase)] private static partial Regex CoreCount();
    /// <summary>
    /// Anchored to the start, so a generation prefix is removed only when it leads the name.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+(st|nd|rd|th) Gen\s+", RegexOptions.IgnoreCase)] private static partial Regex Generation();
    /// <summary>
    /// Drops everything from the first @ to the end, such as a clock speed.
    /// </summary>
    [GeneratedRegex(@"\s*@.*$")] private static partial Regex At();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
}

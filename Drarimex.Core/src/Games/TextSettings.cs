/*
 * Holds one settings file's text and edits single values in place through a per-key regular
 * expression that captures the value in a group named "v". Get and Set use the same pattern
 * factory, so the value Get reads is exactly the span Set replaces. After a series of Set calls,
 * Content is the text to save. The three factories supply the patterns for Unreal ini,
 * colon-separated and Valve quoted formats.
 */
using System;
using System.Text.RegularExpressions;

namespace Drarimex.Core.Games;

/// <summary>
/// Read and write a single `key = value` without disturbing the rest of the text.
///
/// Everything written here is the same pair - a number or a flag, one per well-known
/// key and nowhere else - so this works on the text rather than reading and rewriting
/// the whole file, which would strip comments and reformat sections a human wrote.
/// Reading goes through the same expression the write replaces, so what the applier
/// reports as before-and-after is what is actually in the file.
/// </summary>
public sealed class TextSettings
{
    private readonly Func<string, Regex> _pattern;

    public TextSettings(string content, Func<string, Regex> pattern)
    {
        _pattern = pattern;
        Content = content;
    }

    public string Content { get; private set; }

    /// <summary>The value on a line for this key, or null if there is no such line.</summary>
    public string? Get(string key)
    {
        // Match finds the first occurrence only, so a later duplicate line for the same key is
        // neither read nor changed.
        var m = _pattern(key).Match(Content);
        return m is { Success: true } ? m.Groups["v"].Value : null;
    }

    /// <summary>Replace a line's value, returning false when there is no such line
    /// rather than adding one.</summary>
    public bool Set(string key, string value)
    {
        var m = _pattern(key).Match(Content);
        if (!m.Success) return false;
        var g = m.Groups["v"];
        // Only the captured span changes, so the key, spacing and line ending stay. For example,
        // "sg.ShadowQuality = 3" with value "1" becomes "sg.ShadowQuality = 1".
        Content = Content[..g.Index] + value + Content[(g.Index + g.Length)..];
        return true;
    }

    /// <summary>UnrealEngine GameUserSettings.ini (Satisfactory, Ready or Not).</summary>
    public static TextSettings Ini(string content) =>
        new(content, key => new Regex($@"(?m)^[ \t]*{Regex.Escape(key)}[ \t]*=[ \t]*(?<v>[^\r\n]*?)[ \t]*\r?$"));

    /// <summary>Destiny 2's renderer.ini, which writes `key: value` with no space.</summary>
    public static TextSettings Colon(string content) =>
        new(content, key => new Regex($@"(?m)^{Regex.Escape(key)}:(?<v>[^\r\n]*?)\r?$"));

    /// <summary>Counter-Strike 2's video.cfg, which writes `"key"		"value"`.</summary>
    public static TextSettings Valve(string content) =>
        new(content, key => new Regex($@"""{Regex.Escape(key)}""[ \t]+""(?<v>[^""\r\n]*)"""));
}

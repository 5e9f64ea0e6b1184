/*
 * Keeps the current language and turns English strings into Spanish from a JSON dictionary, read
 * once on the first switch to Spanish. Load splits that dictionary into an exact-sentence table,
 * regex templates built from keys with {tokens}, and a table for runs of strings. T answers from a
 * cache or calls Translate, which trims white space and hands the rest to Core. Core tries an
 * exact match, a numbered step, templates, separator pieces, sentence runs and dates, recursing
 * one level deeper each time. Each stage returns null for "not translated", so the caller keeps
 * the English.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Drarimex.Core.Localization;

/// <summary>Turns Drarimex's words into Spanish.
///
/// Almost every sentence in this app is already a template - "Deleted registry value
/// {name} in {key}" - so a handful of templates cover most of what the screen says. The rest
/// falls to a whole-sentence table. Anything none of those know comes back untouched: a string
/// goes through <see cref="T"/> at its point of use, so a gap in the dictionary shows as
/// English rather than as nothing.</summary>
public static class Translator
{
    public const string English = "en";
    public const string Spanish = "es";

    /// <summary>"en" or "es". Any other language asked for is treated as English.</summary>
    public static string Language { get; private set; } = English;

    /// <summary>True while the screen is in Spanish.</summary>
    public static bool IsSpanish => Language == Spanish;

    /// <summary>Raised when the language changes, so surfaces that cache text - pages, view
    /// models - can redraw.</summary>
    public static event Action? Changed;

    /// <summary>Where the dictionary's JSON comes from, handed over by the app. Set before
    /// anything reads the language.</summary>
    public static void UseDictionary(Func<string> json) => _source = json;

    /// <summary>`es` to translate, anything else to show the strings as written.</summary>
    public static void SetLanguage(string language)
    {
        // Only exactly "es" selects Spanish; "ES" or anything else gives English.
        string wanted = language == Spanish ? Spanish : English;
        if (wanted == Spanish)
        {
            // Load runs before the same-language check but is guarded by _loaded, so the
            // dictionary is read at most once.
            Load();
        }
        if (wanted == Language)
        {
            return;
        }
        Language = wanted;
        // The cache only ever holds Spanish results, so it is emptied on each real change, before
        // listeners redraw.
        Cache.Clear();
        Changed?.Invoke();
    }

    /// <summary>Spanish for an English string. Empty stays empty and an unknown stays English:
    /// a gap in the dictionary has to read as a sentence in the wrong language, not disappear.</summary>
    public static string T(string text)
    {
        if (text == null)
        {
            return "";
        }
        if (!IsSpanish || text.Length == 0)
        {
            return text;
        }
        // Results are cached by exact input, including ones that came back unchanged, so an
        // unknown string is not worked through again.
        if (Cache.TryGetValue(text, out string? cached))
        {
            return cached;
        }
        string translated = Translate(text, 0);
        // Keep the cache bounded.
        if (Cache.Count > 5000)
        {
            // The cache is emptied whole once it passes 5000 entries, so it never holds more than
            // 5001.
            Cache.Clear();
        }
        Cache[text] = translated;
        return translated;
    }

    /// <summary>The translation of a run of strings shown together, in the order the parts
    /// arrived. null when there is no such run, its length differs, or the screen is in
    /// English.</summary>
    public static string[]? Pair(IReadOnlyList<string> parts)
    {
        if (!IsSpanish || parts.Count < 2)
        {
            return null;
        }
        // The key is the parts joined with "|". Parts Save and Cancel look up "Save|Cancel", and
        // "Guardar|Cancelar" is returned only because it also splits into two.
        return RunPairs.TryGetValue(string.Join("|", parts), out string[]? translated)
            && translated.Length == parts.Count ? translated : null;
    }

    /// <summary>A whole string, with its surrounding white space kept, as an exact match, then
    /// as a numbered step, then as a template, then piece by piece.</summary>
    private static string Translate(string text, int depth, bool whole = false)
    {
        int start = 0;
        int end = text.Length;
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        // "  Done\n" is looked up as "Done" and its white space is pasted back; a string of only
        // white space returns as it came.
        if (start == end)
        {
            return text;
        }

        string? core = Core(text[start..end], depth, whole);
        return core is null ? text : text[..start] + core + text[end..];
    }

    private static string? Core(string text, int depth, bool whole = false)
    {
        // Exact matches come before the depth limit, so at depth 3 a known piece is still
        // translated, but nothing is taken apart further.
        if (Exact.TryGetValue(text, out string? exact))
        {
            return exact;
        }

        // Past this point a line is being taken apart again and again; three levels is enough.
        if (depth > 2)
        {
            return null;
        }

        // "1. Open the settings" keeps its number and translates the step behind it.
        Match step = NumberedStep.Match(text);
        if (step.Success)
        {
            string inner = Translate(step.Groups[2].Value, depth + 1);
            // Groups[1] is the number, dot and spaces. If the step comes back unchanged, the whole
            // line stays English and no template or split is tried.
            return inner == step.Groups[2].Value ? null : step.Groups[1].Value + inner;
        }

        // Patterns is sorted by literal length, so the first template that matches is the most
        // specific one.
        foreach (Pattern pattern in Patterns)
        {
            Match match = pattern.Regex.Match(text);
            if (match.Success)
            {
                // A token that spans more than one sentence means the template swallowed a
                // whole passage; that only counts when the template itself spans sentences.
                bool spansSentences = Enumerable.Range(0, pattern.Tokens.Length).Any(
                    i => SentenceBreak.IsMatch(match.Groups["t" + i].Value));
                // Regex.Escape writes ". " in a key as "\.\ ", so this asks whether the template's
                // own text crosses a sentence. If it doesn't, a token value such as "a. B" rejects
                // the match and the next template is tried.
                if (pattern.Regex.ToString().Contains(@"\.\ ") || !spansSentences)
                {
                    string trans = pattern.Template;
                    for (int i = 0; i < pattern.Tokens.Length; i++)
                    {
                        // Each token value is translated one level deeper, run through Dates, then
                        // pasted over the token in the Spanish template. With key "Deleted {name}"
                        // and template "Eliminado {name}", "Deleted Foo" gives "Eliminado Foo".
                        trans = trans.Replace(pattern.Tokens[i], Dates(Translate(match.Groups["t" + i].Value, depth + 1)));
                    }
                    return trans;
                }
            }
        }

        // Lines and dot-separated pieces are translated one by one.
        foreach (string sep in new[] { "\n", "  ·  ", " · " })
        {
            if (!text.Contains(sep))
            {
                continue;
            }
            // Only the first separator present is split on; a piece holding another separator is
            // handled by the recursive Translate.
            string[] pieces = text.Split(sep);
            bool any = false;
            for (int i = 0; i < pieces.Length; i++)
            {
                string t = Translate(pieces[i], depth + 1);
                any |= t != pieces[i];
                pieces[i] = t;
            }
            // If no piece changed, the line counts as untranslated and neither sentence splitting
            // nor dates are tried.
            return any ? string.Join(sep, pieces) : null;
        }

        // A run of sentences being tried as one piece is not split again.
        if (whole)
        {
            // whole is set only by the sentence windows below, so a window that fails is not split
            // again inside itself.
            return null;
        }
        string[] sentences = SentenceBreak.Split(text);
        if (sentences.Length > 1)
        {
            // When one sentence isn't understood, the others still have to come out
            // Spanish: translate the longest run of sentences that translates.
            var parts = new List<string>();
            bool any = false;
            for (int i = 0; i < sentences.Length;)
            {
                int take = sentences.Length - i;
                if (i == 0)
                {
                    // The first window starts one sentence short, because the whole text was
                    // already tried by the steps above.
                    take--;
                }
                // Windows shrink down to two sentences. For sentences A, B and C, A+B is tried,
                // then A alone, then B+C, and a window that translates is kept in one piece.
                while (take > 1)
                {
                    string window = string.Join(" ", sentences, i, take);
                    string translated = Translate(window, depth + 1, true);
                    if (translated != window)
                    {
                        parts.Add(translated);
                        any = true;
                        break;
                    }
                    take--;
                }
                if (take <= 1)
                {
                    // A lone sentence that isn't known stays English, so one gap leaves only that
                    // sentence untranslated.
                    string one = Translate(sentences[i], depth + 1);
                    any |= one != sentences[i];
                    parts.Add(one);
                    take = 1;
                }
                i += take;
            }
            if (any)
            {
                // SentenceBreak consumed exactly one space between sentences, which this join puts
                // back.
                return string.Join(" ", parts);
            }
        }

        // Last, a line that is only a date or starts with a month or day name.
        string dated = Dates(text);
        return dated == text ? null : dated;
    }

    private static readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string[]> RunPairs = new(StringComparer.Ordinal);
    private static readonly List<Pattern> Patterns = new();
    /// <summary>
    /// Cache is concurrent; the other tables are filled only by Load and read after it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    private static readonly Regex Token = new(@"\{[^{}]+\}", RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets the step after "1. " run over several lines.
    /// </summary>
    private static readonly Regex NumberedStep = new(@"^(\d+\.\s+)(\S.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

    // A sentence ends where a capital starts after a full stop, question or exclamation mark.
    private static readonly Regex SentenceBreak = new(@"(?<=[.!?]) (?=[A-Z])", RegexOptions.Compiled);
    private static readonly Dictionary<string, string> DateWords = new(StringComparer.Ordinal)
    {
        ["January"] = "enero", ["February"] = "febrero", ["March"] = "marzo", ["April"] = "abril",
        ["May"] = "mayo", ["June"] = "junio", ["July"] = "julio", ["August"] = "agosto",
        ["September"] = "septiembre", ["October"] = "octubre", ["November"] = "noviembre", ["December"] = "diciembre",
        ["Jan"] = "ene", ["Feb"] = "feb", ["Mar"] = "mar", ["Apr"] = "abr", ["Jun"] = "jun",
        ["Jul"] = "jul", ["Aug"] = "ago", ["Sep"] = "sept", ["Oct"] = "oct", ["Nov"] = "nov", ["Dec"] = "dic",
        ["Monday"] = "lunes", ["Tuesday"] = "martes", ["Wednesday"] = "miércoles",
        ["Thursday"] = "jueves", ["Friday"] = "viernes", ["Saturday"] = "sábado", ["Sunday"] = "domingo",
        ["Mon"] = "lun", ["Tue"] = "mar", ["Wed"] = "mié", ["Thu"] = "jue", ["Fri"] = "vie",
        ["Sat"] = "sáb", ["Sun"] = "dom",
    };
    /// <summary>
    /// Longer names come first in the alternation, so "January" is tried before "Jan". Matching is
    /// case-sensitive, so the lowercase words LongDate wrote are not matched again.
    /// </summary>
    private static readonly Regex DateWord = new(@"\b(" + string.Join("|", DateWords.Keys.OrderByDescending(k => k.Length)) + @")\b", RegexOptions.Compiled);

    // "2 July 2026" comes out "2 de julio de 2026".
    private static readonly Regex LongDate = new(@"\b(\d{1,2}) (January|February|March|April|May|June|July|August|September|October|November|December)(?: (\d{4}))?\b", RegexOptions.Compiled);
    private static string Dates(string value)
    {
        // Only where the line starts with a number or with a month or day name.
        if ((value.Length == 0 || !char.IsDigit(value[0])) && (value.Length <= 3 || !DateWords.ContainsKey(value.Split(' ')[0])))
        {
            // A line is changed only if it starts with a digit, or is over three characters long
            // and its first space-separated word is a month or day name. "Monday 3" qualifies, but
            // "Mon" alone and "Due Monday" don't.
            return value;
        }
        // LongDate runs first, so "2 July" becomes "2 de julio". DateWord then swaps the remaining
        // names, so "Mon 3 Jul" becomes "lun 3 jul".
        return DateWord.Replace(
            LongDate.Replace(value, m => m.Groups[1].Value + " de " + DateWords[m.Groups[2].Value]
                + (m.Groups[3].Success ? " de " + m.Groups[3].Value : "")),
            m => DateWords[m.Value]);
    }

    /// <summary>Set through <see cref="UseDictionary"/> before any
    /// <see cref="SetLanguage(string)"/>; without it nothing is translated.</summary>
    private static Func<string>? _source;
    /// <summary>
    /// Set before the source is read, so a missing source still ends the single load, leaving the
    /// tables empty.
    /// </summary>
    private static bool _loaded;

    /// <summary>Reads the dictionary once: keys without tokens go to the exact table, keys
    /// with tokens become one template pattern each, longest first.</summary>
    private static void Load()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;

        string? json = _source?.Invoke();
        if (json is null)
        {
            return;
        }

        using JsonDocument document = JsonDocument.Parse(json);
        // Both "strings" and "runs" must exist: GetProperty throws on a missing name, and the load
        // is not retried.
        foreach (JsonProperty entry in document.RootElement.GetProperty("strings").EnumerateObject())
        {
            string key = entry.Name;
            // A JSON null value maps a key to itself.
            string value = entry.Value.GetString() ?? key;
            string[] tokens = Token.Matches(key).Select(m => m.Value).Distinct().ToArray();

            // A key with no token is an ordinary sentence; one with tokens becomes a template,
            // but only when at least three letters are left outside its tokens, so a key that is
            // little more than a token doesn't match every line.
            if (tokens.Length == 0)
            {
                Exact[key] = value;
            }
            else if (Token.Replace(key, "").Count(char.IsLetter) >= 3)
            {
                // Tokens match lazily. Only a key that itself holds "·" or a line break lets them
                // cross those, so a one-piece template can't swallow neighbouring pieces. A key
                // such as "{n}%", with fewer than three letters outside its tokens, was skipped
                // above and lands in neither table.
                string between = key.Contains('·') || key.Contains('\n') ? ".*?" : @"[^·\n]*?";
                string pattern = "^";
                int cut = 0;
                foreach (Match m in Token.Matches(key))
                {
                    pattern += Regex.Escape(key[cut..m.Index]);
                    int index = Array.IndexOf(tokens, m.Value);
                    // A token's first use becomes group t0, t1… by its place in tokens, the names
                    // Core reads back. A repeat becomes a backreference, so "{a} or {a}" needs two
                    // equal values.
                    pattern += pattern.Contains($"(?<t{index}>") ? $@"\k<t{index}>" : $"(?<t{index}>{between})";
                    cut = m.Index + m.Length;
                }
                // Anchored at both ends, so a template must cover the whole trimmed text.
                pattern += Regex.Escape(key[cut..]) + "$";
                Patterns.Add(new Pattern(new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant), tokens, value));
            }
        }
        // The template with the most literal text is tried first.
        Patterns.Sort((a, b) => LiteralLength(b).CompareTo(LiteralLength(a)));

        foreach (JsonProperty pair in document.RootElement.GetProperty("runs").EnumerateObject())
        {
            // Pair accepts these only when the split count equals its number of parts.
            RunPairs[pair.Name] = (pair.Value.GetString() ?? pair.Name).Split('|');
        }
    }

    /// <summary>A template's weight: the length of its pattern without its token groups.</summary>
    private static int LiteralLength(Pattern p) => Regex
        .Replace(p.Regex.ToString(), @"\(\?<t\d+>(\.\*\?|\[\^·\\n\]\*\?)\)|\\k<t\d+>", "").Length;

    /// <summary>
    /// Tokens holds the brace form, such as {name}, and is used both for group numbers and for
    /// replacing in Template.
    /// </summary>
    private sealed record Pattern(Regex Regex, string[] Tokens, string Template);
}

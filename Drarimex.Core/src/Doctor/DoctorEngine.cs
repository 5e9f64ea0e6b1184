/*
 * Evaluates every rule against every scope the profile offers, keeping a Finding for each scope
 * where all of the rule's conditions hold. Holds checks each condition, reading JSON rule values
 * through FromJson and comparing them with AreEqual or Compare; Fill and Format then put the
 * scope's facts into the rule's title and explanation. The engine keeps no state between calls
 * beyond the rule set it was built with.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Doctor;

/// <summary>
///     Runs the rules against a machine. Deterministic: the same profile gives the same findings, which is
///     what lets the rule set be tested once against a snapshot of real hardware and then trusted everywhere.
/// </summary>
public sealed partial class DoctorEngine(RuleSet rules)
{
    /// <param name="today">
    ///     Injected so that a rule asking about ages gives the same answer every time.
    /// </param>
    public IReadOnlyList<Finding> Examine(HardwareProfile profile, DateTime? today = null)
    {
        // Only the date passed on to Facts.Scopes depends on the clock, so a fixed today makes a
        // whole run repeatable.
        var now = today ?? DateTime.Today;
        var findings = new List<Finding>();

        foreach (var rule in rules.Rules)
        foreach (var scope in Facts.Scopes(rule.Scope, profile, now))
        {
            // A rule with no conditions holds in every scope, since All over an empty list is
            // true.
            if (!rule.When.All(c => Holds(c, scope.Values)))
                continue;

            findings.Add(new Finding
            {
                RuleId = rule.Id,
                Subject = scope.Key,
                Impact = rule.Impact,
                Title = Capitalise(Fill(rule.Title, scope.Values)),
                Explanation = Fill(rule.Explanation, scope.Values),
                Fix = rule.Fix,
                Facts = scope.Values
            });
        }

        // Worst first. The sort is stable, so findings of the same impact keep rule order.
        return findings
            .OrderByDescending(f => f.Impact)
            .ToList();
    }

    /* ------------------------------------------------------------------ */
    /*  conditions                                                        */
    /* ------------------------------------------------------------------ */

    /// <summary>
    ///     The only semantics a condition has: a missing fact is a comparison that fails, and
    ///     <c>exists</c> is the way to ask about one.
    /// </summary>
    public static bool Holds(Condition c, IReadOnlyDictionary<string, object> facts)
    {
        // A missing key leaves left null, the same as a fact stored as null.
        facts.TryGetValue(c.Fact, out var left);

        // "exists" is the one operator that must not treat a missing fact as an error.
        if (c.Op == "exists")
            return left is not null && (left is not string s || s != "");

        // Returning before the operator is looked at means an unknown operator only throws once
        // its fact is present.
        if (left is null)
            return false;

        object? right;
        if (c.OtherFact is not null)
        {
            if (!facts.TryGetValue(c.OtherFact, out right) || right is null) return false;
        }
        else
        {
            // A condition with neither OtherFact nor Value compares against null, so eq fails and
            // ne holds for any present fact.
            right = c.Value is { } v ? FromJson(v) : null;
        }

        // Ordering operators work only on two doubles: Compare gives null otherwise and null
        // matches none of the relational patterns, so age 6.04 gt 5 holds while a string fact gt 5
        // is false.
        return c.Op switch
        {
            "eq" => AreEqual(left, right),
            "ne" => !AreEqual(left, right),
            "lt" => Compare(left, right) is < 0,
            "lte" => Compare(left, right) is <= 0,
            "gt" => Compare(left, right) is > 0,
            "gte" => Compare(left, right) is >= 0,
            "in" => right is object[] set && set.Any(item => AreEqual(left, item)),
            "contains" => left is string l && right is string r && l.Contains(r, StringComparison.OrdinalIgnoreCase),
            _ => throw new InvalidDataException($"Unknown operator '{c.Op}' in a rule condition.")
        };
    }

    /// <summary>
    ///     JSON numbers all come back as doubles and everything else the same way it was written, so a rule
    ///     author says what they mean: 3, not 3.0.
    /// </summary>
    private static object? FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(FromJson).ToArray(),
        _ => null
    };

    /// <summary>
    /// Values of different kinds fall through to Equals, so a double fact never equals a string
    /// value such as "3".
    /// </summary>
    private static bool AreEqual(object a, object b) => a switch
    {
        // Rule facts are computed and rule values are numbers typed by hand; exact equality on a double
        // would make a threshold depend on rounding.
        double x when b is double y => Math.Abs(x - y) < 1e-9,
        string x when b is string y => string.Equals(x, y, StringComparison.OrdinalIgnoreCase),
        _ => Equals(a, b)
    };

    private static int? Compare(object a, object b) =>
        a is double x && b is double y ? x.CompareTo(y) : null;

    /* ------------------------------------------------------------------ */
    /*  text                                                              */
    /* ------------------------------------------------------------------ */

    /// <summary>
    ///     {fact} into the fact's own value. An unknown name is left visible on purpose: a placeholder that
    ///     disappears silently is how a template breaks without anyone noticing.
    /// </summary>
    public static string Fill(string template, IReadOnlyDictionary<string, object> facts)
    {
        // Example: "built {age} years ago" with age 6.0 becomes "built 6 years ago", while
        // "{unknown}" stays in the text as written.
        return Placeholder().Replace(template, m =>
            facts.TryGetValue(m.Groups[1].Value, out var value) ? Format(value) : m.Value);
    }

    /// <summary>Ages arrive as doubles; "6 years ago", not "6.0432".</summary>
    private static string Format(object v) => v switch
    {
        double d when d == Math.Floor(d) => d.ToString("0", CultureInfo.InvariantCulture),
        double d => d.ToString("0.#", CultureInfo.InvariantCulture),
        null => "",
        _ => v.ToString() ?? ""
    };

    /// <summary>
    /// Only the first character is raised; an empty result from Fill is returned as it is.
    /// </summary>
    private static string Capitalise(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Names may hold letters, digits, underscores and dots, so "{cpu.age}" is filled but "{cpu
    /// age}" is left untouched.
    /// </summary>
    [GeneratedRegex(@"\{([a-zA-Z0-9_.]+)\}")]
    private static partial Regex Placeholder();
}

/*
 * Lets the app and the modelling program's plug-in exchange notes through one shared folder tree.
 * Notes are lines of "key: value", written by Format and read back by Parse into a lookup keyed by
 * lower-cased names. The app drops save requests into the requests folder. It learns which
 * plug-ins are live from plugin notes in the top folder. It collects finished copies from the
 * copies folder as pairs of a note and a .3dm file with the same base name.
 */
using System.Globalization;

namespace Drarimex.Core.Snapshots;

/// <summary>How the app and the Rhino plug-in talk - by text files in one
/// folder, so the two ends never have to agree on anything but the folder.
/// A request is a small text file: why, and optionally which documents -
/// nothing means all of them. A copy is the fresh file beside a little note
/// saying where it came from, what it is called, and why Rhino took it. A
/// plug-in that is running leaves a small note of itself, so the app knows
/// whether one is there to answer.</summary>
public static class RhinoLink {
    /// <summary>Rhino 7, 8 and 9 - one package folder for each.</summary>
    public static readonly IReadOnlyList<string> Versions = ["7.0", "8.0", "9.0"];

    /// <summary>Where it lives - inside the app's own folder.</summary>
    public static string Folder(string localAppData) =>
        Path.Combine(localAppData, "Drarimex", "Rhino");
    public static string Requests(string folder) => Path.Combine(folder, "requests");
    public static string Copies(string folder) => Path.Combine(folder, "copies");

    /// <summary>A note - one line per field, colons can stay inside the value,
    /// line breaks turn into spaces, and anything unreadable later is skipped.</summary>
    public static string Format(IEnumerable<(string Key, string Value)> lines) =>
        string.Concat(lines.Select(l => $"{l.Key}: {l.Value.Replace("\r", " ").Replace("\n", " ")}\n"));

    /// <summary>
    /// Splits each line at its first ": " only, so later colons stay in the value. Lines without
    /// one are dropped and repeated keys give several values. A missing key yields an empty
    /// sequence, which is why callers use FirstOrDefault.
    /// </summary>
    public static ILookup<string, string> Parse(string text) =>
        text.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Contains(": "))
            .Select(l => (Key: l[..l.IndexOf(": ", StringComparison.Ordinal)].Trim().ToLowerInvariant(),
                          Value: l[(l.IndexOf(": ", StringComparison.Ordinal) + 2)..].Trim()))
            .ToLookup(l => l.Key, l => l.Value);

    /// <summary>Ask Rhino to save - named documents if there are names,
    /// otherwise all of them. The request is written under a temporary name
    /// and renamed when done, so the other end never reads one half-written.</summary>
    public static string WriteRequest(string folder, string reason, IEnumerable<string> only, DateTime now) {
        var dir = Requests(folder);
        Directory.CreateDirectory(dir);
        // The timestamp makes names sort by time, and the GUID keeps two requests made in the same
        // second apart, since File.Move fails when the target already exists.
        var name = $"{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
        var file = Path.Combine(dir, name + ".txt");
        var lines = new List<(string, string)> { ("reason", reason) };
        // Each document gets its own "only" line; with none, the request holds just its reason
        // line.
        lines.AddRange(only.Select(o => ("only", o)));
        File.WriteAllText(file + ".part", Format(lines));
        File.Move(file + ".part", file);
        return file;
    }

    public sealed record PlugIn(int Pid, string Rhino, string Runtime, IReadOnlyList<string> Docs);

    /// <summary>Who is there. A note whose program is gone is swept away
    /// instead of trusted. The process check is passed in, so the app can ask
    /// Windows and a test can ask nobody.</summary>
    public static IReadOnlyList<PlugIn> Running(string folder, Func<int, bool> alive) {
        if (!Directory.Exists(folder)) return [];
        var found = new List<PlugIn>();
        foreach (var file in Directory.EnumerateFiles(folder, "plugin-*.txt")) {
            // A file that cannot be read or deleted, such as one still being written, is skipped
            // this round and tried again on the next call.
            try {
                var note = Parse(File.ReadAllText(file));
                // A note without a readable pid is skipped but left on disk.
                if (!int.TryParse(note["pid"].FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)) continue;
                // A note is deleted only once the check reports its process dead.
                if (!alive(pid)) { File.Delete(file); continue; }
                // Every "doc" line is kept, in file order.
                found.Add(new PlugIn(pid, note["rhino"].FirstOrDefault() ?? "", note["runtime"].FirstOrDefault() ?? "", note["doc"].ToList()));
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    public sealed record Copy(string File, string Source, string Name, string Reason, DateTime At);

    /// <summary>What Rhino has handed over, oldest first - a pair is only
    /// handled once both halves are there, so a copy still on its way is left
    /// alone.</summary>
    public static IReadOnlyList<Copy> Waiting(string folder) {
        var dir = Copies(folder);
        if (!Directory.Exists(dir)) return [];
        var copies = new List<Copy>();
        foreach (var note in Directory.EnumerateFiles(dir, "*.txt")) {
            try {
                var n = Parse(File.ReadAllText(note));
                // A note is matched with the model of the same base name, so a1.txt goes with
                // a1.3dm.
                var model = Path.ChangeExtension(note, ".3dm");
                if (!File.Exists(model)) continue;
                // A written time is read as a round-trip value and turned into local time; without
                // one, the model's last write time is used instead.
                var at = DateTime.TryParse(n["at"].FirstOrDefault(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                    ? t.ToLocalTime() : File.GetLastWriteTime(model);
                copies.Add(new Copy(model, n["source"].FirstOrDefault() ?? "", n["name"].FirstOrDefault() ?? "Untitled.3dm",
                    n["reason"].FirstOrDefault() ?? "", at));
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Sorted by that time so that older copies are handled first.
        return copies.OrderBy(c => c.At).ToList();
    }

    /// <summary>Where the copy is to go - under its own folder when the model
    /// file had never been saved.</summary>
    public static string SourceFor(Copy copy, string snapshotRoot) =>
        copy.Source.Length > 0 ? copy.Source
        : Path.Combine(snapshotRoot, "Rhino (not saved yet)", string.IsNullOrWhiteSpace(copy.Name) ? "Untitled.3dm" : copy.Name);

    /// <summary>Where Rhino installed the plug-in for one version.</summary>
    public static string PackageFolder(string roamingAppData, string rhinoVersion) =>
        Path.Combine(roamingAppData, "McNeel", "Rhinoceros", "packages", rhinoVersion, "DrarimexSave");
}

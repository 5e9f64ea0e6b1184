/*
 * IsMine takes the saved path, the titles of open windows and the recently saved names, and
 * returns true on the first match. titles are searched through ContainsWord, which accepts a hit
 * only with a separator or nothing before it and no name character after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drarimex.Core.Snapshots
{
    // whether a saved project is the user's own. it is when its name appears as a
    // whole word in the title of an open window, most software names the file it
    // has open in its own title, or when it is among the names saved recently

    public static class SnapshotOwnership
    {
        public static bool IsMine(string path, IEnumerable<string> windowTitles, IEnumerable<string> recentNames)
        {
            var name = Path.GetFileName(path.Replace('\\', '/'));
            if (name.Length == 0) return false;

            var bare = Path.GetFileNameWithoutExtension(name);

            foreach (var t in windowTitles)
            {
                if (ContainsWord(t, name)) return true;

                // the title sometimes leaves the extension off. the bare name only
                // counts from six characters on, shorter ones match too easily
                if (bare.Length >= 6 && ContainsWord(t, bare)) return true;
            }

            // a recent name must equal the full file name, extension included, ignoring case. a
            // whole path in the list will not match.
            return recentNames.Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase));
        }

        // the name, not part of a longer one
        private static bool ContainsWord(string text, string word)
        {
            // the next search starts one past the last hit, so a first hit inside a longer word
            // does not hide a later whole one.
            for (var i = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(word, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                var before = text[..i].TrimEnd();
                // a space alone is no boundary. the spaces before the hit are trimmed, and what is
                // left must end in a listed separator or be empty, so "Blender - scene.blend"
                // matches but "Blender scene.blend" does not.
                var boundary =
                    before.Length == 0 || before[^1] is '"' or '\'' or '(' or '*' or '-' or '/' or ':' or '[' or '\\' or '|' ||
                    (i > 0 && text[i - 1] is '"' or '(' or '/' or '[' or '\\');
                var after = text[(i + word.Length)..].TrimStart();
                var ended = after.Length == 0 || !(char.IsLetterOrDigit(after[0]) || after[0] is '.' or '_');
                if (boundary && ended) return true;
            }
            return false;
        }
    }
}

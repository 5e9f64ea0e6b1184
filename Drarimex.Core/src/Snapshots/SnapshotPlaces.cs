/*
 * tells which paths to leave alone when the whole computer is watched. RootOnly entries are
 * matched against the path with its drive letter removed and Anywhere entries against the full
 * path, and either match skips the file.
 */
using System;
using System.Linq;

namespace Drarimex.Core.Snapshots
{
    // parts of the computer that are never a project with a save event. the
    // files under them change all the time and bring nothing but load, the
    // user's own files live in folders and those stay copied
    public static class SnapshotPlaces
    {
        // only at the top of a drive, a folder of the same name further down
        // stays copied
        private static readonly string[] RootOnly =
        {
            @"\Windows\", @"\Program Files\", @"\Program Files (x86)\", @"\ProgramData\",
            @"\Recovery\", @"\Temp\", @"\$WinREAgent\",
        };

        // every folder whose name says what it holds, at any depth
        private static readonly string[] Anywhere =
        {
            @"\AppData\", @"\$Recycle.Bin\", @"\System Volume Information\",
            @"\node_modules\", @"\steamapps\",
        };

        public static bool IsSkippedWhenEverywhere(string path)
        {
            var p = path.Replace('/', '\\');
            // removes a leading drive such as "C:". "C:\Windows\x.psd" becomes "\Windows\x.psd"
            // and matches, while "D:\Work\Windows\x.psd" becomes "\Work\Windows\x.psd" and does
            // not.
            var rest = p.Length > 2 && p[1] == ':' ? p[2..] : p;
            return RootOnly.Any(r => rest.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                || Anywhere.Any(s => p.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
    }
}

/*
 * decides whether a saved path is a project worth copying. the file name must not be a lock-style
 * or hidden file, its extension must be a key of ProjectTypes, and the path must not run through a
 * folder of another program's own saves or of the copies. the checks run from cheapest to most
 * specific, and any failure returns false at once.
 */
using System;
using System.Collections.Generic;

namespace Drarimex.Core.Snapshots
{
    // what gets a copy when it is saved
    public static class SnapshotRules
    {
        // extension to the software whose project it is, for the copy's folder.
        // these names are what the folder's name tells a person
        public static readonly IReadOnlyDictionary<string, string> ProjectTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [".3dm"] = "Rhino",
                [".gh"] = "Grasshopper",
                [".ghx"] = "Grasshopper",
                [".zpr"] = "ZBrush",
                [".ztl"] = "ZBrush",
                [".blend"] = "Blender",
                [".max"] = "3ds Max",
                [".ma"] = "Maya",
                [".mb"] = "Maya",
                [".c4d"] = "Cinema 4D",
                [".hip"] = "Houdini",
                [".hiplc"] = "Houdini",
                [".hipnc"] = "Houdini",
                [".skp"] = "SketchUp",
                [".spp"] = "Substance 3D Painter",
                [".bip"] = "KeyShot",
                [".psd"] = "Photoshop",
                [".psb"] = "Photoshop",
                [".ai"] = "Illustrator",
                [".prproj"] = "Premiere Pro",
                [".aep"] = "After Effects",
            };

        // the project files. a file in QuickSave or AutoSave is that software's
        // own copy of itself, never the person's work, and the copies themselves
        // are kept out as well
        public static bool IsProjectFile(string path)
        {
            // slashes are turned forward first so GetFileName finds the last part of a Windows
            // path on any platform. "C:\Work\scene.blend" gives "scene.blend", and a path ending
            // in a separator gives an empty name, which is refused below.
            var name = Path.GetFileName(path.Replace('\\', '/'));

            // Office keeps a '~$name.docx' file saying who has the file open for
            // as long as it is, the person neither wrote nor saved it. a dot and a
            // tilde are in other software too
            if (name.Length == 0 || name.StartsWith("~$") || name.StartsWith('.') || name.StartsWith("~"))
                return false;

            // ProjectTypes is a dictionary, so an extension comparison with
            // OrdinalIgnoreCase
            if (!ProjectTypes.ContainsKey(Path.GetExtension(name)))
                return false;

            // separators are made backslashes so the folder tests below hold for paths written
            // either way. each test has a backslash on both sides, so only a whole folder name
            // matches. "D:\Job\AutoSave\a.blend" is refused, while "D:\MyAutoSave\a.blend" and a
            // file named "AutoSave.blend" pass.
            var p = path.Replace('/', '\\');
            return !p.Contains("\\QuickSave\\", StringComparison.OrdinalIgnoreCase)
                && !p.Contains("\\AutoSave\\", StringComparison.OrdinalIgnoreCase)
                && !p.Contains("\\Drarimex\\Snapshots\\", StringComparison.OrdinalIgnoreCase)
                && !p.Contains("\\Drarimex Snapshots\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}

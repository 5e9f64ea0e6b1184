/*
 * Detects which supported Rhino versions are installed and writes the plug-in, carried as embedded
 * resources, into each version's package folder under roaming app data. Callers are expected to
 * get versions from RhinoVersions, pass them to Install, and check afterwards with IsInstalled,
 * which looks for a folder named after Version. Each install deletes folders for other plug-in
 * versions first, so only the current Version stays in place. A build without the resources fails
 * in Extract with an IOException.
 */
using System.IO;
using System.Reflection;
using Drarimex.Core.Snapshots;
using Microsoft.Win32;

namespace Drarimex.App.Platform;

/// <summary>
/// The part of Drarimex that lives inside Rhino — its snapshot plug-in, kept with the app and put in
/// place when the snapshot engine comes up: the two always match, there is no store to fetch
/// from, and a machine that cannot reach anything still gets it. Updates with the app.
/// </summary>
public static class RhinoPlugIn
{
    public const string Version = "1.0.0";

    /// <summary>
    /// Package folders are per user, built from this path through RhinoLink.PackageFolder.
    /// </summary>
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// The Rhino versions actually on this machine — the intersection of what we ship a plug-in for
    /// (<see cref="RhinoLink.Versions"/>) and what is installed.
    /// </summary>
    public static IReadOnlyList<string> RhinoVersions()
    {
        var found = new List<string>();
        foreach (var v in RhinoLink.Versions)
        {
            // Only the first character of the version string is used in the Program Files path, so
            // "8.0" looks under "Rhino 8".
            var exe = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\Rhino {v[0]}\System\Rhino.exe";
            var registered = false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\McNeel\Rhinoceros\{v}\Install");
                var path = key?.GetValue("InstallPath") as string;
                // A registry entry counts only if the folder it names still exists on disk.
                registered = path != null && Directory.Exists(path);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

            // Either signal counts: the registry can be absent on a per-user build, the binary
            // can be absent on a broken one. Missing both == not installed.
            if (registered || File.Exists(exe)) found.Add(v);
        }
        return found;
    }

    /// <summary>Whether the build carries the plug-in at all (a clone can be built plugin-less).</summary>
    public static bool IsCarried =>
        typeof(RhinoPlugIn).Assembly.GetManifestResourceNames().Contains($"{nameof(Drarimex)}.Rhino.net48.rhp");

    /// <summary>
    /// Installed means a folder for this exact Version exists; its contents are not checked.
    /// </summary>
    public static bool IsInstalled(string rhinoVersion) =>
        Directory.Exists(Path.Combine(RhinoLink.PackageFolder(Roaming, rhinoVersion), Version));

    /// <summary>
    /// Installs for each of the given Rhino versions. Two layouts, both Rhino's: a bare
    /// <c>.rhp</c> for Rhino 7 — its loader (<c>CMegaDirectory::RegisterNonDotNETPlugIns</c>)
    /// only tries <c>.dll</c> then <c>.rhp</c> — and a subfolder per target framework for
    /// Rhino 8. Returns the versions that ended up with a plug-in.
    /// </summary>
    public static IReadOnlyList<string> Install(IEnumerable<string> rhinoVersions)
    {
        var done = new List<string>();
        foreach (var rhino in rhinoVersions)
        {
            var packages = RhinoLink.PackageFolder(Roaming, rhino);
            // Every sibling folder not named after the current Version is deleted recursively
            // before the new one is written.
            if (Directory.Exists(packages))
                foreach (var old in Directory.GetDirectories(packages).Where(d => Path.GetFileName(d) != Version))
                    Directory.Delete(old, recursive: true);

            var into = Path.Combine(packages, Version);
            Directory.CreateDirectory(into);

            const string file = "DrarimexSave";
            // This is an exact string match, so only "7.0" gets the flat layout and every other
            // version gets one subfolder per target framework.
            if (rhino == "7.0")
            {
                // Rhino 7's loader only looks for a .dll or a flat .rhp — a subfolder per target
                // framework is invisible to it, so the plug-in sits flat.
                Extract("Drarimex.Rhino.net48.rhp", Path.Combine(into, file + ".rhp"));
            }
            else
            {
                Extract("Drarimex.Rhino.net48.rhp", Path.Combine(into, "net48", file + ".rhp"));
                Extract("Drarimex.Rhino.net7.rhp", Path.Combine(into, "net7.0", file + ".rhp"));
            }
            // The manifest is rewritten on every install and describes the package by file name
            // and Version.
            File.WriteAllText(Path.Combine(into, "manifest.yml"),
$@"---
name: {file}
version: {Version}
authors:
- Drarimex
description: Keeps copies of your Rhino models, unsaved work included, for Drarimex's auto-save and crash guard.
url: https://vendor.example/
keywords:
- autosave
- backup
");
            // A version is recorded only after all its files are written. An exception from
            // Extract ends the whole loop, so later versions are not attempted.
            done.Add(rhino);
        }
        return done;
    }

    private static void Extract(string resource, string to)
    {
        // A missing resource becomes an IOException carrying this message, rather than a null
        // stream reaching CopyTo.
        using var stream = typeof(RhinoPlugIn).Assembly.GetManifestResourceStream(resource)
                           ?? throw new IOException("This copy of Drarimex was built without the Rhino plug-in.");
        // Creates the framework subfolder when the layout needs one.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // File.Create overwrites any plug-in file already at that path.
        using var file = File.Create(to);
        stream.CopyTo(file);
    }
}

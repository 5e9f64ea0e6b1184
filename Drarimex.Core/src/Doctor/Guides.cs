/*
 * The step-by-step guides that a finding with a Guide fix opens, looked up by the fix's action.
 */
namespace Drarimex.Core.Doctor;

/// <summary>What to do, in order, for a fix Drarimex cannot make itself.</summary>
public sealed record Guide(string Title, string Intro, string Note, IReadOnlyList<string> Steps);

/// <summary>
/// Looks up a step-by-step guide by a fix's action string. For returns null when no guide has that
/// key, including for the empty action that Fix uses for guidance, so callers must handle a missing
/// guide. A null action throws from the dictionary lookup rather than returning null. Since the
/// lookup ignores case, "Memory-Speed" finds the same guide as "memory-speed".
/// </summary>
public static class Guides
{
    /// <summary>
    /// Keys are set through the indexer, so a key written twice here silently replaces the earlier
    /// guide instead of throwing. Two keys that differ only in case also count as duplicates under
    /// this comparer. Each Steps list is read in order, and its first entry is the first thing to
    /// do. Adding a guide only needs a new entry whose key equals the Action of the Fix that should
    /// open it.
    /// </summary>
    private static readonly Dictionary<string, Guide> All = new(StringComparer.OrdinalIgnoreCase)
    {
        ["memory-speed"] = new Guide(
            "Run memory at its rated speed",
            "The memory's speed profile (XMP on Intel boards, EXPO on AMD boards) is switched on in the PC's setup screen, before Windows starts.",
            "If the PC fails to start afterwards, it goes back to the safe speed by itself after a few tries.",
            [
                "Restart the PC and press Delete or F2 while it starts, to open its setup screen.",
                "Find the memory settings, often under Tweaker, AI Tweaker or Overclocking.",
                "Set the memory profile (XMP or EXPO) to Profile 1.",
                "Save and exit, usually with F10.",
                "Scan again in Drarimex to see the new speed.",
            ]),
        ["second-memory-module"] = new Guide(
            "Add a second memory stick",
            "Memory works in pairs. A second stick of the same size and speed lets both channels work at once.",
            "Buy the same type (DDR4 or DDR5), size and speed as the stick already fitted.",
            [
                "Shut down the PC and unplug it.",
                "Open the side panel and find the memory slots beside the processor.",
                "Fit the new stick in the slot the board's manual marks as the pair of the first one, often the second and fourth slot.",
                "Press it down until both clips click.",
                "Close the PC, start it, and scan again in Drarimex.",
            ]),
        ["add-memory"] = new Guide(
            "Give 3D work more memory",
            "3D scenes, textures and renders live in memory. Too little, and Windows moves them to the drive, where everything waits.",
            "Check the board's manual for how much memory it takes, and match the type and speed already fitted.",
            [
                "Note the memory type and speed on the Fixes page.",
                "Buy a matched pair that brings the total to 32 GB or more.",
                "Shut down the PC and unplug it, then fit the sticks in the slots the manual names.",
                "Start the PC and scan again in Drarimex.",
            ]),
        ["move-to-ssd"] = new Guide(
            "Move Windows to an SSD",
            "An SSD answers in a fraction of the time a spinning disk takes, so starts, launches and saves all speed up.",
            "Copy your files somewhere safe first. The hard disk can stay in the PC afterwards for storage.",
            [
                "Buy an SSD at least as large as the space Windows and your apps use.",
                "Fit it, or connect it with a USB adapter.",
                "Copy the system drive to it with the cloning tool that comes with most SSDs.",
                "Choose the SSD as the start drive in the PC's setup screen.",
                "Start Windows from the SSD and scan again in Drarimex.",
            ]),
    };

    /// <summary>The guide for a fix's action, or null when there is none.</summary>
    public static Guide? For(string action) => All.GetValueOrDefault(action);
}

/*
 * holds the snapshot choices as an immutable record. every property is init-only, so a change
 * means building a new value, for example with a with expression. Folders and AutoSaveFiles start
 * as empty lists rather than null, so they can be read without a null check.
 */
using System.Collections.Generic;

namespace Drarimex.Core.Snapshots
{
    // the user's choice for the saved copies of work. where they go, how many to
    // keep and which parts of the computer are watched. this is only "also save
    // copies when a file is saved". off out of the box, because it is ongoing work
    // the person never asked for
    public sealed record SnapshotSettings
    {
        /// <summary>
        /// not set here, so it takes the bool default of false, which keeps copying off until the
        /// user turns it on.
        /// </summary>
        public bool Enabled { get; init; }

        // the folders watched when the setting is kept to certain ones
        public List<string> Folders { get; init; } = new();

        // the whole computer. wins over Folders when it is on, the list then stays
        // in the saved settings so it can be switched off without losing it
        public bool Everywhere { get; init; }

        // only the projects you are actually working on. on by default, the whole
        // machine without this copies other people's files as well. turn it off to
        // copy every project file that is saved, your own and other apps' alike
        public bool OnlyMine { get; init; } = true;

        // the folder the copies are kept in, null for the default one
        public string? Root { get; init; }

        // how much room the copies may take, in gigabytes
        public int BudgetGb { get; init; } = 25;

        // the project's own save names, "Veiling.spp" or "scene.*". these get
        // copies because the software saves them automatically
        public List<string> AutoSaveFiles { get; init; } = new();

        // minutes between copies
        public int IntervalMinutes { get; init; } = 10;

        // keep the work safe when the software crashes. on by default
        public bool CrashGuard { get; init; } = true;
    }
}

/*
 * One earlier version of a file on the snapshots page, with the command that restores it.
 */
using System;
using System.Windows.Input;

namespace Drarimex.App.ViewModels;

/// <summary>
/// An earlier version of a file, for Restore Points.
/// </summary>
public sealed record VersionItem(string When, string Size, Action Restore, string RestoreName)
{
    /// <summary>
    /// Exposes the Restore action given to the record as a bindable command.
    /// </summary>
    public ICommand RestoreCommand { get; } = new RelayCommand(Restore);
}

/*
 * Turns a finding's fix into something the shell can open. Target maps a fix action to a settings
 * URI or a driver page, choosing the page from the finding's recorded GPU vendor. CanOpen tells
 * whether a finding has such a target, and Open hands it to the shell.
 */
using System.Diagnostics;
using Drarimex.Core.Doctor;

namespace Drarimex.App.Platform;

/// <summary>Opens the settings page or download address a finding's fix points to, through the shell.</summary>
internal static class Launcher
{
  /// <summary>
  /// True only for Open fixes whose action maps to a known address; any other action gives null.
  /// </summary>
  public static bool CanOpen(Finding f) => f.Fix.Kind == FixKind.Open && Target(f) is not null;

  public static void Open(Finding f)
  {
    var target = Target(f);
    if (target is not null) Open(target);
  }

  /// <summary>
  /// UseShellExecute lets ms-settings: URIs and web addresses open in their registered handler
  /// instead of being started as programs.
  /// </summary>
  public static void Open(string target) =>
    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

  /// <summary>The address for a fix's action; a GPU driver goes to its vendor's page, or to Windows Update when the vendor is unknown.</summary>
  private static string? Target(Finding f) => f.Fix.Action switch
  {
    "storage-settings" => "ms-settings:storagesense",
    "game-mode-settings" => "ms-settings:gaming-gamemode",
    "graphics-settings" => "ms-settings:display-advancedgraphics",
    "gpu-driver-download" => (f.Facts.GetValueOrDefault("gpu.vendor") as string) switch
    {
      "Nvidia" => "https://www.nvidia.com/en-us/geforce/drivers/",
      "Amd" => "https://www.amd.com/en/support/download/drivers.html",
      "Intel" => "https://www.intel.com/content/www/us/en/support/detect.html",
      _ => "ms-settings:windowsupdate",
    },
    _ => null,
  };
}

/*
 * Recolours the app's shared accent brushes for the chosen side. Each named brush is rebuilt from
 * one of two colours at its fixed opacity and written into the application's resources, so
 * anything using those keys picks up the new accent.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Drarimex.App.Platform;

namespace Drarimex.App.ViewModels;

/// <summary>
/// The two independent accents, and nothing else.
/// </summary>
public static class Theme
{
    // Opacity, on white, of each role.
    //
    //   Gold / GoldLight     255   // wordmark, modes, active stripe, toast dot, switches
    //   Hairline              36   // rules, switch tracks, separators
    //   HairlineSoft          26   // list row separators
    //   HairlineStrong        89   // push and secondary button borders
    //   GoldWash              20   // badge interiors, the "can wait" badge
    //
    // Exactly five opacities above 15.
    static readonly (string Key, byte Alpha, bool UseLight)[] Brushes =
    {
        ("Gold", 255, false), ("GoldLight", 255, true),
        ("Hairline", 36, false), ("HairlineSoft", 26, false), ("HairlineStrong", 89, false),
        ("GoldWash", 20, false),
    };

    /// <summary>
    /// Does nothing when there is no running application. The third tuple field picks the lighter
    /// colour: GoldLight gets it at full opacity, while Hairline gets the main colour at alpha 36.
    /// </summary>
    public static void Accent(Side side)
    {
        var d = Application.Current?.Resources;
        if (d is null) return;
        var (main, light) = side == Side.Gaming
            ? (Color.FromRgb(0xBC, 0xB7, 0xA2), Color.FromRgb(0xE2, 0xDE, 0xCF)) // graphite
            : (Color.FromRgb(0xC8, 0xB4, 0x8A), Color.FromRgb(0xE6, 0xD6, 0xB3)); // burnished gold
        foreach (var (key, alpha, useLight) in Brushes)
        {
            var c = useLight ? light : main;
            var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            // Frozen brushes are immutable and can be shared by every element that uses the key.
            b.Freeze();
            d[key] = b;
        }
    }
}

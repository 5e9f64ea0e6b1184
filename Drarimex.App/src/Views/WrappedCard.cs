/*
 * Builds the recap as two fixed-size images, a wide 1200x675 and a tall 1080x1920. Stats picks and
 * formats facts from the Wrapped record in a fixed priority order. Wide and Tall each lay those
 * facts out over the shared Frame, Brand and Footer pieces, keeping the first four or five.
 * RenderAsync then measures and arranges the detached tree at its logical size and rasterises it
 * at double resolution into a frozen bitmap. Every brush and font comes from the running
 * Application's resources, so Application.Current must exist and hold the keys used here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Drarimex.App.Theme;
using Drarimex.App.ViewModels;
using Drarimex.Core.Localization;
using Drarimex.Core.Recap;

namespace Drarimex.App.Views;

/// <summary>
/// Drarimex Wrapped, as something to screenshot.
///
/// Drawn as two finished pages and rasterised off-screen: a 1200x675 image that posts into any
/// chat or timeline as one piece, and a 1080x1920 story. Both share the same frame, brand and
/// footer, so they read as a set.
///
/// Built in C# rather than XAML: it is rendered off-screen against the running app's resources,
/// with no window attached to the visual tree.
/// </summary>
public static class WrappedCard
{
    /// <summary>
    /// Printed in the footer of both cards.
    /// </summary>
    public const string Site = "drarimex.net";

    /// <summary>The stat rows the card actually has something to say about - never a dash, never zero.</summary>
    public static IReadOnlyList<(string Heading, string Value, string Detail)> Stats(Wrapped w)
    {
        // Durations of an hour or more show as whole hours, shorter ones as whole minutes: 100
        // minutes is 1.67 hours and prints "2 h", while 45 minutes prints "45 min".
        string Duration(TimeSpan time) => time.TotalHours >= 1 ? $"{time.TotalHours:0} h" : $"{time.TotalMinutes:0} min";
        // Rows are appended in priority order and callers take a prefix, so earlier rows win when
        // space is short: the wide card keeps four and the tall card five.
        List<(string Heading, string Value, string Detail)> rows = [];
        // The gain is Last minus First: 60 → 84 gives "+24 FPS" with the detail "<game> · 60 →
        // 84".
        if (w.FpsGain is { } f)
        {
            rows.Add((Localize("FPS GAINED"), $"+{f.Last - f.First:0} FPS", $"{f.Game} · {f.First:0} → {f.Last:0}"));
        }

        // Both the percentage and the before/after times must be present; either one alone adds no
        // row.
        if (w.StartupFasterPercent is { } pct && w.Startup is { } sup)
        {
            rows.Add((Localize("START-UP"), string.Format(Localize("{0}% faster"), pct.ToString("0")),
                $"{sup.First:0} s → {sup.Latest:0} s"));
        }

        // Anything under a minute is dropped, so Duration never prints "0 min"; the detail stays empty
        // when there is no top game or app.
        if (w.PlayTime >= TimeSpan.FromMinutes(1))
        {
            rows.Add((Localize("PLAYED"), Duration(w.PlayTime), w.TopGame is { } g ? string.Format(Localize("Mostly {0}"), g) : ""));
        }

        if (w.CreativeTime >= TimeSpan.FromMinutes(1))
        {
            rows.Add((Localize("CREATED"), Duration(w.CreativeTime), w.TopApp is { } a ? string.Format(Localize("Mostly {0}"), a) : ""));
        }

        // Render times keep one decimal while start-up times show whole seconds, e.g. "12.4 s →
        // 9.8 s" here against "31 s → 18 s" above.
        if (w.RenderFasterPercent is { } rp && w.Render is { } r)
        {
            rows.Add((Localize("RENDER"), string.Format(Localize("{0}% faster"), rp.ToString("0")),
                $"{r.First:0.0} s → {r.Latest:0.0} s"));
        }

        // Best FPS appears only when there is no FPS gain row, so the card never shows two
        // frame-rate figures.
        if (w.BestFps is { } best && w.FpsGain is null)
        {
            rows.Add((Localize("BEST FPS"), $"{best.Fps:0} FPS", best.Game));
        }

        // Byte, copy and change counts are included only when positive.
        if (w.BytesFreed > 0)
        {
            rows.Add((Localize("SPACE FREED"), Format.Bytes(w.BytesFreed), Localize("by clean up")));
        }

        if (w.Copies > 0)
        {
            rows.Add((Localize("PROJECT COPIES"), w.Copies.ToString(), Localize("kept safe")));
        }

        if (w.Changes > 0)
        {
            rows.Add((Localize("TUNED BY DRARIMEX"), w.Changes.ToString(), Localize("changes, each with an undo")));
        }

        return rows;
    }

    public static Task<BitmapSource> RenderWideAsync(Wrapped w)
        => RenderAsync(w, 1200, 675, tall: false);

    public static Task<BitmapSource> RenderTallAsync(Wrapped w)
        => RenderAsync(w, 1080, 1920, tall: true);

    private static async Task<BitmapSource> RenderAsync(Wrapped w, int width, int height, bool tall)
    {
        // Rasterise at twice the size: 2400x1350 reads as crisp when it's scaled down for a DM.
        BitmapSource marble = await Marble.CreateAsync(width * 2, height * 2);
        FrameworkElement body = tall ? Tall(w, marble, width, height) : Wide(w, marble, width, height);
        // Nothing hosts this tree, so Measure and Arrange must be called by hand; without them
        // every element has zero size and the bitmap comes out blank.
        body.Measure(new Size(width, height));
        body.Arrange(new Rect(0, 0, width, height));
        body.UpdateLayout();
        // Layout is in logical units, and a 192 DPI target is twice WPF's 96, so each unit becomes
        // 2 pixels: the wide card fills exactly 2400x1350 pixels, matching the marble created at
        // the same doubled size.
        RenderTargetBitmap rtb = new(width * 2, height * 2, 192, 192, PixelFormats.Pbgra32);
        rtb.Render(body);
        // Freezing makes the bitmap read-only and usable from any thread, so callers can pass it
        // on after the await.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Looks up the application's resources because a detached tree has no parent chain to search;
    /// a missing key throws and a wrong type fails the cast.
    /// </summary>
    private static T R<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>A hairline in brass inset from the edge, over marble - the frame a card reads as one.</summary>
    private static Grid Frame(ImageSource marble, int width, int height)
    {
        // Children stack in the order added: marble background, then a darkening gradient, then
        // two inset rules.
        Grid g = new() { Width = width, Height = height };
        g.Background = new ImageBrush(marble) { Stretch = Stretch.UniformToFill };
        // At angle 90 the gradient runs top to bottom, from alpha 0x10 to 0xA6, so the lower part
        // of the card is darkest.
        g.Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush(Color.FromArgb(0x10, 0, 0, 0), Color.FromArgb(0xA6, 0, 0, 0), 90),
        });
        // Inset 26 units at half alpha; the second rule at 32 sits 6 units inside it.
        g.Children.Add(new Border
        {
            Margin = new Thickness(26),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xC8, 0xB4, 0x8A)),
            BorderThickness = new Thickness(1)
        });
        // A second, fainter rule at a different inset, so it reads as a stamped border rather
        // than a single line someone forgot to delete.
        g.Children.Add(new Border
        {
            Margin = new Thickness(32),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xC8, 0xB4, 0x8A)),
            BorderThickness = new Thickness(1)
        });
        return g;
    }

    /// <summary>A gold logomark and serif wordmark.</summary>
    private static FrameworkElement Brand(double scale)
    {
        Brush gold = R<Brush>("Gold");
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        // The mark is drawn on a 26x26 canvas and scaled through LayoutTransform, so layout
        // reserves the scaled size: about 34 units at scale 1 and about 47 at the tall card's 1.4.
        Canvas mark = new()
        {
            Width = 26, Height = 26,
            VerticalAlignment = VerticalAlignment.Center,
            LayoutTransform = new ScaleTransform(1.3 * scale, 1.3 * scale)
        };
        mark.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M12.65,2.01 A11,11 0 1 0 23.29,16.90 A9.2,9.2 0 1 1 12.65,2.01 Z"),
            Stroke = gold, StrokeThickness = 1
        });
        mark.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M19.6,5 L20.05,7.15 L22.2,7.6 L20.05,8.05 L19.6,10.2 L19.15,8.05 L17,7.6 L19.15,7.15 Z"),
            Fill = R<Brush>("GoldLight")
        });
        row.Children.Add(mark);
        // Type size and gap follow the same scale, so 1.4 gives 33.6-point lettering with a 22.4
        // gap.
        row.Children.Add(new TextBlock
        {
            Text = "D R A R I M E X",
            FontFamily = R<FontFamily>("Serif"),
            FontSize = 24 * scale,
            FontWeight = FontWeights.Medium,
            Foreground = R<Brush>("TextBright"),
            Margin = new Thickness(16 * scale, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    /// <summary>
    /// Text wraps, so long persona titles and lines break within their column instead of clipping;
    /// top adds space above the line.
    /// </summary>
    private static TextBlock Line(string s, double size, string brush, bool serif = false,
        bool italic = false, double top = 0) => new()
    {
        Text = s,
        FontSize = size,
        Foreground = R<Brush>(brush),
        FontFamily = R<FontFamily>(serif ? "Serif" : "Sans"),
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        Margin = new Thickness(0, top, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The fixed 8-unit bottom gap separates the eyebrow from what follows; callers replace Margin
    /// when they need other spacing.
    /// </summary>
    private static TextBlock Eyebrow(string s, double size = 12) => new()
    {
        Text = s,
        FontFamily = R<FontFamily>("Sans"),
        FontSize = size,
        FontWeight = FontWeights.SemiBold,
        Foreground = R<Brush>("Gold"),
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>The attribution line along the foot of both cards.</summary>
    private static FrameworkElement Footer(double size)
    {
        // The attribution docks right and the site, added last, fills the remaining width from the
        // left, placing the two at opposite ends.
        DockPanel d = new();
        TextBlock left = Line(Translator.T("Made with Drarimex"), size, "Muted");
        DockPanel.SetDock(left, Dock.Right);
        d.Children.Add(left);
        d.Children.Add(Line(Site, size, "GoldLight"));
        return d;
    }

    /// <summary>The wide card: brand and year up top, the persona on the left, up to four numbers on the right.</summary>
    private static FrameworkElement Wide(Wrapped w, ImageSource marble, int width, int height)
    {
        Grid root = Frame(marble, width, height);

        // Two fixed bands and a flexing stat grid between them.
        DockPanel content = new() { Margin = new Thickness(76, 64, 76, 58) };
        root.Children.Add(content);

        DockPanel masthead = new() { Margin = new Thickness(0, 0, 0, 30) };
        // Masthead and footer are docked before the body is added, because a DockPanel lets only
        // its last child fill the space left between them.
        DockPanel.SetDock(masthead, Dock.Top);
        TextBlock year = Eyebrow(string.Format(Translator.T("WRAPPED {0}"), w.Year));
        year.HorizontalAlignment = HorizontalAlignment.Right;
        // The year docks right, and the brand, added after it, takes the rest of the masthead.
        DockPanel.SetDock(year, Dock.Right);
        masthead.Children.Add(year);
        masthead.Children.Add(Brand(1));
        content.Children.Add(masthead);

        StackPanel footer = new() { Margin = new Thickness(0, 26, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        // A top-only border draws the rule above the footer text.
        footer.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, 0xC8, 0xB4, 0x8A)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 0, 0, 16)
        });
        footer.Children.Add(Footer(15));
        content.Children.Add(footer);

        Grid body = new();
        // The 1.05 to 1 split gives the persona slightly more than half the width; the 40-unit
        // right margin on that column keeps the large title off the stats.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        StackPanel left = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 40, 0) };
        left.Children.Add(Eyebrow(string.Format(Translator.T("YOUR {0} ON THIS PC"), w.Year)));
        left.Children.Add(Line(Translator.T(w.Persona.Title), 66, "GoldLight", serif: true, italic: true));
        left.Children.Add(Line(Translator.T(w.Persona.Line), 19, "Body", top: 8));
        body.Children.Add(left);

        // Two columns with at most four cells form a 2x2 block; with three stats the second row
        // holds one cell, and with none the grid is empty.
        UniformGrid grid = new() { Columns = 2, VerticalAlignment = VerticalAlignment.Center };
        foreach ((string heading, string value, string detail) in Stats(w).Take(4))
        {
            StackPanel cell = new() { Margin = new Thickness(0, 10, 18, 10) };
            cell.Children.Add(Eyebrow(heading, 11));
            cell.Children.Add(new TextBlock
            {
                Text = value, FontFamily = R<FontFamily>("Serif"), FontSize = 32,
                Foreground = R<Brush>("TextBright"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            cell.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 13, Foreground = R<Brush>("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(cell);
        }

        // The persona stays in column 0 by default; only the stat grid is moved.
        Grid.SetColumn(grid, 1);
        body.Children.Add(grid);

        content.Children.Add(body);
        return root;
    }

    /// <summary>The story card: the same truths, rebuilt for 1080x1920 - larger type, titles top and footer bottom.</summary>
    private static FrameworkElement Tall(Wrapped w, ImageSource marble, int width, int height)
    {
        Grid root = Frame(marble, width, height);
        // Same frame as the wide card with larger margins; the header stacks the brand, year and
        // persona at story-sized type.
        DockPanel content = new() { Margin = new Thickness(90, 110, 90, 100) };
        root.Children.Add(content);

        StackPanel header = new() { Margin = new Thickness(0, 0, 0, 40) };
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(Brand(1.4));
        TextBlock year = Eyebrow(string.Format(Translator.T("WRAPPED {0}"), w.Year), 20);
        // Replaces Eyebrow's bottom gap with a 56-unit gap above, separating the year from the
        // brand.
        year.Margin = new Thickness(0, 56, 0, 0);
        header.Children.Add(year);
        header.Children.Add(Line(Translator.T(w.Persona.Title), 116, "GoldLight", serif: true, italic: true, top: 14));
        header.Children.Add(Line(Translator.T(w.Persona.Line), 32, "Body", top: 12));
        content.Children.Add(header);

        StackPanel footer = new() { Margin = new Thickness(0, 30, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, 0xC8, 0xB4, 0x8A)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 0, 0, 26)
        });
        footer.Children.Add(Footer(24));
        content.Children.Add(footer);

        // Stat blocks stack vertically and are centred in the space between header and footer;
        // every block, including the last, has 44 units below it.
        StackPanel stats = new() { VerticalAlignment = VerticalAlignment.Center };
        // The tall card takes up to five rows against the wide card's four.
        foreach ((string heading, string value, string detail) in Stats(w).Take(5))
        {
            StackPanel block = new() { Margin = new Thickness(0, 0, 0, 44) };
            block.Children.Add(Eyebrow(heading, 19));
            block.Children.Add(new TextBlock
            {
                Text = value, FontFamily = R<FontFamily>("Serif"), FontSize = 72,
                Foreground = R<Brush>("TextBright"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            block.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 24, Foreground = R<Brush>("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stats.Children.Add(block);
        }

        content.Children.Add(stats);
        return root;
    }

    /// <summary>
    /// Stats sends every heading and phrase through this one method, which passes it to the same
    /// translator the layouts call directly.
    /// </summary>
    internal static string Localize(string s) => Translator.T(s);
}

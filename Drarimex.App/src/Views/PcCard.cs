/*
 * Builds the data for a shareable card, from either a hardware profile with recorded game sessions
 * or a weekly recap, then lays it out as an off-screen WPF element tree and renders it to a
 * 2400×1350 bitmap that can be saved as PNG. Both factories fill the same record slots: Gpu
 * becomes the large headline, Cpu and CpuNote the italic line beneath it, Specs a row of
 * three-line cells, and Highlights a row of label and value cells along the bottom. Rendering
 * needs the running Application, because every brush and font comes from its resources.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Drarimex.App.Theme;
using Drarimex.App.ViewModels;
using Drarimex.Core.Hardware;
using Drarimex.Core.Recap;
using Drarimex.Core.Sensors;

namespace Drarimex.App.Views;

/// <summary>The hero stats printed on a shareable card.</summary>
public sealed record PcCardData(string Cpu, string CpuNote,
    string Gpu, string GpuNote,
    IReadOnlyList<(string Label, string Value, string Detail)> Specs,
    IReadOnlyList<(string Label, string Value)> Highlights,
    DateTime Date)
{
    /// <summary>
    /// Defaults to the translated "HALLMARK" text; FromRecap replaces it with the week label.
    /// </summary>
    public string Stamp { get; init; } = Drarimex.Core.Localization.Translator.T("HALLMARK");

    /// <summary>
    /// Reuses the hardware slots for the week: the hero line goes into Gpu so it prints as the big
    /// headline, the favourite game takes the Cpu line, and the session count becomes its small
    /// note.
    /// </summary>
    public static PcCardData FromRecap(WeeklyRecap r)
    {
        // Play time wins over focus time. For example, no play and 30 seconds of focus falls below
        // the one-minute floor and gives "A calm week".
        string hero = r.PlayTime > TimeSpan.Zero ? string.Format(Localize("{0} of play"), Format.Duration(r.PlayTime))
                   : r.FocusTime >= TimeSpan.FromMinutes(1) ? string.Format(Localize("{0} in focus"), Format.Duration(r.FocusTime))
                   : Localize("A calm week");
        string favourite = r.TopGame is { } g ? string.Format(Localize("Mostly {0}"), g) : Localize("Your PC, looked after");
        // Zero sessions gives an empty string, so Build adds no note run after the favourite line.
        string sessions = r.Sessions == 0 ? ""
                        : r.Sessions == 1 ? Localize("1 session") : string.Format(Localize("{0} sessions"), r.Sessions);

        // Always four specs; a value that has nothing to show becomes "–" rather than dropping the
        // column.
        var specs = new List<(string, string, string)>
        {
            (Localize("SPACE FREED"), r.BytesFreed > 0 ? Format.Bytes(r.BytesFreed) : "–", Localize("by clean up")),
            (Localize("CHANGES"), $"{r.Changes}", Localize("each with an undo")),
            (Localize("PROJECT COPIES"), $"{r.Copies}", Localize("kept safe")),
            (Localize("FOCUS TIME"), r.FocusTime >= TimeSpan.FromMinutes(1) ? Format.Duration(r.FocusTime) : "–", Localize("in work mode")),
        };
        // Always three highlights. Heat shows "–" when no sessions ran, "Cool all week" when none
        // ran hot, and otherwise a singular or plural count, e.g. 3 gives "3 hot sessions".
        var highlights = new List<(string, string)>
        {
            (Localize("BEST FPS"), r.BestFps is { } f ? $"{r.BestFpsGame} · {f:0} FPS" : "–"),
            (Localize("HEAT"), r.Sessions == 0 ? "–"
                       : r.HotSessions == 0 ? Localize("Cool all week")
                       : r.HotSessions == 1 ? Localize("1 hot session") : string.Format(Localize("{0} hot sessions"), r.HotSessions)),
            (Localize("THE WEEK"), Localize($"{r.From.LocalDateTime:d MMM} – {r.To.LocalDateTime:d MMM yyyy}")),
        };
        return new PcCardData(favourite, sessions, hero, "", specs, highlights, DateTime.Today)
        { Stamp = Localize("THE WEEK") };
    }

    /// <summary>
    /// Always three specs and one to three highlights, so the bottom row varies in width.
    /// </summary>
    public static PcCardData From(HardwareProfile p, IReadOnlyList<GameSession> games, int changes)
    {
        var gpu = p.PrimaryGpu;
        var mem = p.Memory;
        // Prefers the primary display and falls back to the first one; with no displays the column
        // shows "–" and an empty subline.
        var display = p.Displays.FirstOrDefault(d => d.IsPrimary) ?? p.Displays.FirstOrDefault();

        // Trim drops the trailing space when the memory type is empty, e.g. "32 GB " becomes "32
        // GB".
        var specs = new List<(string, string, string)>
        {
            (Localize("MEMORY"), $"{mem.TotalGb:0} GB {mem.Type}".Trim(),
             mem.ConfiguredMts > 0 ? $"{mem.ConfiguredMts} MT/s" : ""),
            (Localize("STORAGE"), Format.Size(p.Drives.Sum(d => d.SizeGb)),
             p.Drives.Count == 1 ? Localize("1 drive") : string.Format(Localize("{0} drives"), p.Drives.Count)),
            (Localize("DISPLAY"), display is null ? "–" : $"{display.MaxHz} Hz",
             display is null ? "" : $"{display.Width} × {display.Height}"),
        };

        var highlights = new List<(string, string)>();
        // Only sessions with frame data compete on average FPS; if none have it but games exist,
        // the count of games is shown instead, and with no games neither highlight appears.
        var best = games.Where(g => g.Frames is not null)
                        .OrderByDescending(g => g.Frames!.AvgFps)
                        .FirstOrDefault();
        if (best is not null) highlights.Add((Localize("BEST GAME"), $"{best.Game} · {best.Frames!.AvgFps:0} FPS"));
        else if (games.Count > 0) highlights.Add((Localize("GAMES PLAYED"), games.Count.ToString()));

        if (changes > 0)
            highlights.Add((Localize("TUNED BY DRARIMEX"), changes == 1 ? Localize("1 change") : string.Format(Localize("{0} changes"), changes)));
        // Added unconditionally, so the highlight row is never empty.
        highlights.Add((Localize("CARD MADE"), Localize(DateTime.Today.ToString("d MMM yyyy"))));

        // A core count of zero leaves the note empty; a missing GPU prints a fixed message and an
        // empty vendor.
        return new PcCardData(Format.CpuName(p.Cpu.Name),
            p.Cpu.Cores > 0 ? string.Format(Localize("{0} cores · {1} threads"), p.Cpu.Cores, p.Cpu.Threads) : "",
            gpu is null ? Localize("Graphics not found") : Format.GpuName(gpu.Name),
            gpu?.Vendor.ToString() ?? "",
            specs, highlights, DateTime.Today);
    }

    /// <summary>
    /// Translate at the point of use rather than passing a string through a constructor or a
    /// with-expression.
    /// </summary>
    internal static string Localize(string s) => Drarimex.Core.Localization.Translator.T(s);
}

/// <summary>
/// The image people share. A statement, not a report: the machine's headline parts and the
/// numbers worth repeating, against a marble plate. Rendered at 2400×1350 so it is a wallpaper
/// without cropping.
/// </summary>
public static class PcCard
{
    /// <summary>
    /// Logical layout size. Rendering at 192 DPI, twice the 96 DPI base, turns each unit into two
    /// pixels, so 1200×675 becomes 2400×1350.
    /// </summary>
    public const int Width = 1200, Height = 675;

    public static async Task<BitmapSource> RenderAsync(PcCardData data)
    {
        // The marble is made at the output pixel size so the background keeps full detail at 192
        // DPI.
        var marble = await Marble.CreateAsync(2400, 1350);
        var root = Build(data, marble);
        // The tree is never placed in a window, so it must be measured and arranged by hand;
        // without this it has no size and renders blank.
        root.Measure(new Size(Width, Height));
        root.Arrange(new Rect(0, 0, Width, Height));
        root.UpdateLayout();
        var target = new RenderTargetBitmap(2400, 1350, 192, 192, PixelFormats.Pbgra32);
        target.Render(root);
        // Freezing makes the bitmap immutable and usable from other threads.
        target.Freeze();
        return target;
    }

    public static void SavePng(BitmapSource image, string file)
    {
        // Creating an existing directory does nothing; File.Create overwrites any file already at
        // the path.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(file);
        enc.Save(stream);
    }

    /// <summary>
    /// FindResource throws if the key is absent from the application's resources.
    /// </summary>
    private static T R<T>(string key) => (T)Application.Current.FindResource(key);

    private static FrameworkElement Build(PcCardData d, ImageSource marble)
    {
        var gold = R<Brush>("Gold");
        var goldLight = R<Brush>("GoldLight");
        var cream = R<Brush>("TextBright");
        var dim = R<Brush>("Muted");
        var serif = R<FontFamily>("Serif");
        var sans = R<FontFamily>("Sans");

        var root = new Grid { Width = Width, Height = Height,
            Background = new ImageBrush(marble) { Stretch = Stretch.UniformToFill } };

        // Darkens from nearly clear at the top to about 60% black at the bottom, so the text stays
        // readable over the marble.
        root.Children.Add(new Rectangle { Fill = new LinearGradientBrush(Color.FromArgb(16, 0, 0, 0), Color.FromArgb(153, 0, 0, 0), 90) });
        // Two thin gold frames six units apart, the outer one stronger, form a double rule around
        // the card.
        root.Children.Add(new Border { Margin = new Thickness(26), BorderBrush = new SolidColorBrush(Color.FromArgb(128, 200, 180, 138)), BorderThickness = new Thickness(1) });
        root.Children.Add(new Border { Margin = new Thickness(32), BorderBrush = new SolidColorBrush(Color.FromArgb(51, 200, 180, 138)), BorderThickness = new Thickness(1) });

        // Children dock in the order added: header at the top, figures at the bottom, and the last
        // child, persona, fills the space left between them.
        var col = new DockPanel { Margin = new Thickness(76, 66, 76, 60), LastChildFill = true };
        root.Children.Add(col);

        // Header
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 44) };
        DockPanel.SetDock(head, Dock.Top);

        var stamp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        stamp.Children.Add(new TextBlock { Text = d.Stamp, FontFamily = sans, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = gold, HorizontalAlignment = HorizontalAlignment.Right });
        // The stamp is docked before the brand, so the brand takes the remaining width on the
        // left.
        DockPanel.SetDock(stamp, Dock.Right);
        head.Children.Add(stamp);

        var brand = new StackPanel { Orientation = Orientation.Horizontal };
        // The mark: an editable vector, not a glyph from a font the target machine may not have.
        brand.Children.Add(new Canvas
        {
            Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center,
            LayoutTransform = new ScaleTransform(1.3, 1.3),
            Children =
            {
                new System.Windows.Shapes.Path { Data = Geometry.Parse("M12.65,2.01 A11,11 0 1 0 23.29,16.90 A9.2,9.2 0 1 1 12.65,2.01 Z"), Stroke = gold, StrokeThickness = 1 },
                new System.Windows.Shapes.Path { Data = Geometry.Parse("M19.6,5 L20.05,7.15 L22.2,7.6 L20.05,8.05 L19.6,10.2 L19.15,8.05 L17,7.6 L19.15,7.15 Z"), Fill = goldLight },
            },
        });
        brand.Children.Add(new TextBlock { Text = "D R A R I M E X", FontFamily = serif, FontSize = 24, FontWeight = FontWeights.Medium, Foreground = cream, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(brand);
        col.Children.Add(head);

        // Body: the figures, then the engine behind them.
        var body = new Grid { Margin = new Thickness(0, 34, 0, 0) };
        DockPanel.SetDock(body, Dock.Bottom);
        body.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(77, 200, 180, 138)), BorderThickness = new Thickness(0, 1, 0, 0) });
        // Highlights range in count, so the columns follow the count.
        var stats = new SizedUniformGrid(d.Highlights.Count, 1);
        foreach (var (label, value) in d.Highlights)
        {
            // The right margin is the gap between columns; every cell carries it, including the
            // last.
            var cell = new StackPanel { Margin = new Thickness(0, 22, 24, 0) };
            cell.Children.Add(Kicker(label));
            cell.Children.Add(Text(value, 22, goldLight, serif));
            stats.Children.Add(cell);
        }
        body.Children.Add(stats);
        col.Children.Add(body);

        // The rig: the headline, then the line beneath it.
        var persona = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        // In a recap card this slot holds the play or focus hero line.
        persona.Children.Add(Text(d.Gpu, 58, cream, serif));
        var cpu = new TextBlock { FontFamily = serif, FontSize = 34, Foreground = goldLight, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        cpu.Inlines.Add(d.Cpu);
        // The note is skipped when it is empty, so no stray spacing follows the Cpu text.
        if (d.CpuNote.Length > 0)
            cpu.Inlines.Add(new Run("   " + d.CpuNote) { FontFamily = sans, FontStyle = FontStyles.Normal, FontSize = 15, Foreground = dim });
        persona.Children.Add(cpu);

        // One row with one column per spec, so the widths split evenly whatever the count.
        var specs = new SizedUniformGrid(d.Specs.Count, 1) { Margin = new Thickness(0, 40, 0, 0) };
        foreach (var (label, value, detail) in d.Specs)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            cell.Children.Add(Kicker(label));
            cell.Children.Add(Text(value, 26, cream, serif));
            cell.Children.Add(Text(detail, 13, dim, null));
            specs.Children.Add(cell);
        }
        persona.Children.Add(specs);

        col.Children.Add(persona);
        return root;
    }

    /// <summary>A UniformGrid that takes its columns and rows in the constructor.</summary>
    private sealed class SizedUniformGrid : UniformGrid
    {
        /// <summary>
        /// Columns is set from the count and Rows stays at one, giving a single horizontal row.
        /// </summary>
        public SizedUniformGrid(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
        }
    }

    /// <summary>
    /// A null font falls back to the Sans resource; long text is cut with an ellipsis instead of
    /// overflowing its cell.
    /// </summary>
    private static TextBlock Text(string s, double size, Brush brush, FontFamily? font, FontStyle? style = null, double spacing = 0)
        => new()
        {
            Text = s, FontFamily = font ?? R<FontFamily>("Sans"), FontSize = size,
            Foreground = brush, FontStyle = style ?? FontStyles.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The small gold label above each value, with eight units of space below it.
    /// </summary>
    private static TextBlock Kicker(string s) => new()
    {
        Text = s, FontFamily = R<FontFamily>("Sans"), FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = R<Brush>("Gold"), Margin = new Thickness(0, 0, 0, 8),
    };
}

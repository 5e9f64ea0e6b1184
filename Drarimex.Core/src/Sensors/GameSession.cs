/*
 * Holds one finished session as an immutable record saved as JSON. Rating picks a single verdict
 * by testing rules in a fixed order, and Headline and Explanation each map that verdict to text,
 * so moving a threshold in Rating changes both. Those three are JsonIgnore; Length is written out
 * but, having no setter, is recomputed on load. Explanation's tests on nullable averages are false
 * when the value is null, so an unknown figure falls through to the general sentence, and when
 * both shares reach 0.1 the graphics-card heat text wins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Drarimex.Core.Sensors;

/// <summary>
/// A finished game session: the readings reduced to averages and peaks, with a
/// plain-English read on the session. This is what gets saved and shown, not the
/// raw readings, which are just kept in memory while the game is running.
/// </summary>
public sealed record GameSession
{
    public string Game { get; init; } = "";
    public DateTimeOffset Started { get; init; }
    public DateTimeOffset Ended { get; init; }
    /// <summary>
    /// Count of sensor readings summarized, including ones with no graphics-card data.
    /// </summary>
    public int Readings { get; init; }

    /// <summary>
    /// Each average and peak is null when no reading carried that value, not zero.
    /// </summary>
    public double? GpuUseAvg { get; init; }
    public double? GpuUsePeak { get; init; }
    public double? GpuTempAvg { get; init; }
    public double? GpuTempPeak { get; init; }
    public double? GpuPowerAvg { get; init; }
    public double? CpuUseAvg { get; init; }
    public double? CpuUsePeak { get; init; }
    /// <summary>Share of readings spent being slowed by heat or the power limit.</summary>
    public double GpuHotShare { get; init; }
    /// <summary>
    /// Fraction from 0 to 1 of readings flagged as processor thermal limiting; Rating treats 0.1 or
    /// more as too hot.
    /// </summary>
    public double CpuHotShare { get; init; }
    /// <summary>The busiest single processor thread. Games vary hugely here: some keep one
    /// thread at full capacity while the rest of the processor idles, and the game lives
    /// or dies by that one number.</summary>
    public double? BusiestThreadAvg { get; init; }
    /// <summary>
    /// Highest busiest-thread reading, kept for display; Rating only uses the average.
    /// </summary>
    public double? BusiestThreadPeak { get; init; }

    /// <summary>
    /// The frame statistics measured while the game ran. Null when PresentMon wasn't
    /// available.
    /// </summary>
    public FrameStats? Frames { get; init; }

    /// <summary>
    /// Taken straight from the two stored times, so it is negative if Ended is earlier than
    /// Started.
    /// </summary>
    public TimeSpan Length => Ended - Started;

    /// <summary>
    /// The session read as one thing: was the game smooth, and if not, who held it back.
    /// </summary>
    [JsonIgnore]
    public GameRating Rating
    {
        // Rules run top to bottom and the first match wins: heat, then measured frame rate, then
        // graphics-card load. Example: hot share 0.05, 60 fps average, 1% low 20 gives Struggling
        // because 20 is under 25.
        get
        {
            // Being slowed by heat matters more than how busy the card is: throttling
            // and clock-jumping look like light load on an average.
            if (GpuHotShare >= 0.1 || CpuHotShare >= 0.1) return GameRating.TooHot;

            // What the player actually experienced, when we could measure it. 45 fps
            // average with 1% lows at 25 is a slideshow however relaxed the GPU looks.
            if (Frames is { AvgFps: < 45 } or { LowFps: < 25 }) return GameRating.Struggling;

            // With no graphics-card usage, a session that had frame data and passed the frame test
            // counts as Balanced; without frame data there is nothing to judge.
            if (GpuUseAvg is not { } gpu)
                return Frames is not null ? GameRating.Balanced : GameRating.Unknown;

            // Checked before the processor rule, so 95% card use with a busiest thread at 90 reads
            // as GpuMaxed.
            if (gpu >= 90) return GameRating.GpuMaxed;
            // A null busiest-thread average fails this pattern. Example: card 72, thread 90 skips
            // this (72 is not under 75) and the next (not under 70) and ends Balanced.
            if (BusiestThreadAvg is >= 85 && gpu < 75) return GameRating.CpuLimited;
            // Card 60 with a relaxed processor: Headroom.
            if (gpu < 70) return GameRating.Headroom;
            return GameRating.Balanced;
        }
    }

    /// <summary>
    /// One line for the list: what the session amounted to, rather than its parts.
    /// </summary>
    [JsonIgnore]
    public string Headline => Rating switch
    {
        GameRating.TooHot => "Ran too hot",
        GameRating.Struggling => "Struggling to keep up",
        GameRating.GpuMaxed => "Working at full power",
        GameRating.CpuLimited => "Held back by the processor",
        GameRating.Headroom => "Easy for your PC",
        GameRating.Balanced => "Running well",
        _ => "Not enough to go on",
    };

    /// <summary>A plain-English sentence for the session as a whole, under the Headline.</summary>
    [JsonIgnore]
    public string Explanation => Rating switch
    {
        GameRating.TooHot when GpuHotShare >= 0.1 =>
            "The graphics card got hot and slowed itself down, so the game ran slower than it could. Clean its fans and check the case has airflow; Heat check shows it live.",
        GameRating.TooHot =>
            "The processor got hot and slowed itself down, so the game ran slower than it could. Check the processor cooler.",
        GameRating.Struggling when GpuUseAvg >= 90 =>
            "The frame rate dropped low enough to feel choppy, and the graphics card was the limit. Lower the graphics settings or resolution; Game settings can do it for you.",
        GameRating.Struggling when BusiestThreadAvg >= 85 =>
            "The frame rate dropped low enough to feel choppy, and the processor was the limit. Lower view distance and other world settings; graphics quality won't help much.",
        GameRating.Struggling =>
            "The frame rate dropped low enough to feel choppy. Lowering the graphics settings is the first thing to try.",
        GameRating.GpuMaxed =>
            "The graphics card gave the game everything it had. That is normal and good. For more frames, lower the graphics settings.",
        GameRating.CpuLimited =>
            "The graphics card was waiting on the processor. Lowering graphics settings won't add frames; turning view distance or player count down will. Raising graphics quality is nearly free.",
        GameRating.Headroom =>
            "Your PC wasn't working hard: the game had power to spare. You could raise the graphics settings and still run smoothly.",
        GameRating.Balanced => "Your PC was busy but kept up comfortably. Nothing held the game back.",
        _ => "The graphics card couldn't be read on this PC, so there isn't enough to judge this session.",
    };
}

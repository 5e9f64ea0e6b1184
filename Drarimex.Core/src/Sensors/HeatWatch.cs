/*
 * Turns a live stream of readings into debounced overheating alerts for the graphics card and
 * processor, each with a fixed list of practical steps. Feed classifies each reading per part and
 * hands the level to Step, which keeps a PartState per part key across calls. A level must repeat
 * on consecutive readings before it alerts, and it fires only when worse than the last alert sent.
 * A part re-arms only after a long calm spell.
 */
using System;
using System.Collections.Generic;

namespace Drarimex.Core.Sensors;

public sealed record HeatAlert(
    string Part,
    HeatLevel Level,
    DateTimeOffset At,
    double? TempC,
    string Title,
    string Message,
    IReadOnlyList<string> Steps);

public sealed class HeatWatch
{
    private static readonly TimeSpan CoolOff = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan Rest = TimeSpan.FromHours(3);

    public const double GpuHotC = 85;
    public const double GpuDangerC = 90;

    /// <summary>
    /// Pending and Streak track the current run of one level. Notified and NotifiedTemp hold the
    /// last alert sent, and FineSince marks when the current unbroken Fine run began.
    /// </summary>
    private sealed class PartState
    {
        public HeatLevel Pending;
        public int Streak;

        public HeatLevel Notified;
        public double? NotifiedTemp;
        public DateTimeOffset NotifiedAt;

        public DateTimeOffset? FineSince;
    }

    private readonly Dictionary<string, PartState> _parts = new();

    public HeatAlert? Latest { get; private set; }

    /// <summary>
    /// Returns at most one alert per reading; if both parts alert at once, the processor's wins,
    /// though both states are updated.
    /// </summary>
    public HeatAlert? Feed(HeatReading r, DateTimeOffset now)
    {
        HeatAlert? alert = null;

        if (r.Gpu is { } gpu)
        {
            // Order matters: 90 °C or more is Danger even without the thermal flag, and the flag
            // counts only at 30% use or more. So 87 °C with the flag at 20% use is Hot.
            var level = gpu.TempC >= GpuDangerC
                ? HeatLevel.Danger
                : gpu.Limits.HasFlag(GpuLimit.Thermal) && gpu.UsePercent is >= 30
                    ? HeatLevel.Throttling
                    : gpu.TempC >= GpuHotC
                        ? HeatLevel.Hot
                        : HeatLevel.Fine;

            alert = Step("gpu", level, gpu.TempC, now) ?? alert;
        }

        // A null CPU flag leaves the processor's state untouched rather than counting as Fine.
        if (r.CpuThermalLimit is { } cpuHot)
        {
            alert = Step("cpu", cpuHot ? HeatLevel.Throttling : HeatLevel.Fine, null, now) ?? alert;
        }

        if (alert is not null)
        {
            Latest = alert;
        }

        return alert;
    }

    private HeatAlert? Step(string part, HeatLevel level, double? temp, DateTimeOffset now)
    {
        if (!_parts.TryGetValue(part, out var p))
        {
            _parts[part] = p = new PartState();
        }

        if (level == HeatLevel.Fine)
        {
            p.Streak = 0;
            p.Pending = HeatLevel.Fine;
            // Keeps the time of the first Fine reading, so the calm spell is measured from the
            // start of the run.
            p.FineSince ??= now;

            // Re-arming needs both 30 minutes of unbroken Fine and 3 hours since the last alert.
            // Until then, a relapse to an already-reported level stays silent.
            if (p.Notified > HeatLevel.Fine
                && p.FineSince is { } since && (now - since) >= CoolOff
                && (now - p.NotifiedAt) >= Rest)
            {
                p.Notified = HeatLevel.Fine;
                p.NotifiedTemp = null;
            }

            return null;
        }

        p.FineSince = null;
        // A change of level, such as Hot to Danger, restarts the count at 1.
        p.Streak = level == p.Pending ? p.Streak + 1 : 1;
        p.Pending = level;

        // Danger alerts after 2 consecutive readings; Throttling and Hot after 3.
        var needed = level == HeatLevel.Danger ? 2 : 3;
        if (p.Streak < needed)
        {
            return null;
        }

        // Compares by HeatLevel's ordering, so Hot after a Throttling alert stays quiet. Danger
        // may repeat if it reaches 3 °C above the last alert, for example 91 then 94.
        var worse = level > p.Notified
            || (level == HeatLevel.Danger && temp is { } t && p.NotifiedTemp is { } n && t >= n + 3);

        if (!worse)
        {
            return null;
        }

        p.Notified = level;
        p.NotifiedTemp = temp;
        p.NotifiedAt = now;

        return part == "gpu" ? Gpu(level, temp, now) : Cpu(now);
    }

    private static HeatAlert Gpu(HeatLevel level, double? temp, DateTimeOffset at)
    {
        // Without a temperature the text says very hot instead of a number.
        var tempLabel = temp is { } t ? $"{t:0} °C" : "very hot";

        // The default arm covers Hot and any other level; the steps below are the same for every
        // level.
        var (title, message) = level switch
        {
            HeatLevel.Throttling => ("Your graphics card is slowing down from heat",
                "It reached " + tempLabel + " and is running slower than it can to protect itself, so games and renders take a hit."),

            HeatLevel.Danger => ("Your graphics card is at " + tempLabel,
                "That's close to its limit. Ease off now: close the game or render, or lower its graphics settings, and let it cool."),

            _ => ("Your graphics card is running hot (" + tempLabel + ")",
                "It hasn't slowed down yet, but it's near the point where it will."),
        };

        return new HeatAlert("graphics card", level, at, temp, title, message,
        [
            "Give the PC room to breathe: keep a few inches clear around its vents, and don't leave it in a closed cabinet.",
            "With the PC off, blow the dust out of the graphics card's fans and the case filters with compressed air.",
            "In games, cap the frame rate at your screen's refresh rate (Play › Game settings does this) so the card doesn't run flat out for frames you can't see.",
            "If it keeps happening on a clean, well-aired PC, the card's fans or thermal paste may need a technician.",
        ]);
    }

    /// <summary>
    /// Processor alerts are always Throttling with no temperature, since the CPU signal is only a
    /// flag.
    /// </summary>
    private static HeatAlert Cpu(DateTimeOffset at) => new(
        "processor", HeatLevel.Throttling, at, null,
        "Your processor is slowing down from heat",
        "Windows reports the processor is being held back to cool down, so everything runs slower than it should.",
        [
            "Keep the PC's vents clear, with a few inches of space around it.",
            "With the PC off, clean the dust out of the processor cooler and the case fans.",
            "Check the processor cooler's fan spins when the PC is on. A laptop works best on a hard, flat surface.",
            "If it keeps happening, the cooler may not be seated well or its thermal paste may be old: a job for a technician.",
        ]);
}

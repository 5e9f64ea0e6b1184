/*
 * Lists the numbers that can be measured on a PC, turns a before and after value into a signed
 * percentage and a trend, compares two readings, and takes a new reading. ProofRunner.TakeAsync
 * fills a values dictionary keyed by metric id and a context dictionary of strings; Compare later
 * matches two readings by those same ids and uses the "app" context entry to decide whether app
 * render times can be compared. The timed tests run one after another through the probe, in a
 * fixed order.
 */
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Proof;

/// <summary>
/// A number DRARIMEX can measure on a PC, and what it <b>means</b>, in words any
/// grandmother understands.
/// </summary>
public sealed record ProofMetric(
	string Id, string Name, string Unit, bool HigherIsBetter, string Explanation)
{
	/// <summary>
	/// These ids are the keys in a reading's values, and those values are saved, so renaming one
	/// stops older saved readings from matching the metric.
	/// </summary>
	public const string Startup = "startup", CpuRender = "cpu-render", Memory = "memory",
		AppRender = "app-render", Refresh = "refresh", StartupApps = "startup-apps",
		FreeSpace = "free-space";

	/// <summary>
	/// The numbers DRARIMEX can take. Each stands for something a slowdown actually
	/// costs — lag, bootup time, dead drive space.
	/// </summary>
	public static readonly IReadOnlyList<ProofMetric> All =
	[
		new(Startup, "Start-up", "s", false, "From switching on to the desktop, as Windows timed the last start."),
		new(CpuRender, "Processor render", "s", false, "Drarimex renders a 4K marble image on every core. Best of three."),
		new(Memory, "Memory speed", "GB/s", true, "How fast the processor can copy through memory. Best of five."),
		new(AppRender, "App render", "s", false, "A fixed scene rendered in your own 3D app, on the processor."),
		new(Refresh, "Screen refresh", "Hz", true, "How many times a second your main screen redraws. Higher feels smoother."),
		new(StartupApps, "Apps at start-up", "apps", false, "Programs that start with Windows and run in the background. Fewer means a quicker, lighter PC."),
		new(FreeSpace, "Free space on C:", "GB", true, "Room left on the Windows drive. A nearly full drive slows Windows down."),
	];

	/// <summary>
	/// First throws when no metric has the id, and ids are compared case-sensitively.
	/// </summary>
	public static ProofMetric Get(string id) => All.First(m => m.Id == id);

	/// <summary>"44 s", "1.9 GB/s" — how a reading is worded.</summary>
	public string FormatValue(double v) => Unit switch
	{
		"GB/s" => $"{v:0.0} GB/s",
		"Hz" => $"{v:0} Hz",
		"apps" => v == 1 ? "1 app" : $"{v:0} apps",
		"GB" => $"{v:0} GB",
		_ => v >= 100 ? $"{v:0} s" : $"{v:0.0} s",
	};
}

/// <summary>One measurement that changed: from what to what, and whether that is good.</summary>
public sealed record ProofChange(ProofMetric Metric, double Before, double After)
{
	/// <summary>
	/// How far the number moved, counted in the right direction: positive is good,
	/// negative is worse. For a lower-is-better metric that means the gap closing
	/// counts as positive, so a 23-second start becoming 18 is +21.7 — the same
	/// "21.7% better" a grandmother is shown, whichever way the clock ran.
	/// </summary>
	public double PercentBetter => Before == 0
		? 0
		: (Metric.HigherIsBetter ? After - Before : Before - After) / Before * 100;

	/// <summary>
	/// A value that is exactly ±3 already counts as a change. For example, memory going from 10 to
	/// 10.2 GB/s is +2% and so Same. A zero Before always gives Same, because PercentBetter is then
	/// 0.
	/// </summary>
	public ProofTrend Trend => PercentBetter >= NoisePercent ? ProofTrend.Better
		: PercentBetter <= -NoisePercent ? ProofTrend.Worse
		: ProofTrend.Same;

	/// <summary>Moves smaller than this are the machine being noisy, not the machine changing.</summary>
	public const double NoisePercent = 3;
}

/// <summary>
/// Results keep the order of ProofMetric.All. A metric is left out when the indexer gives null in
/// either reading.
/// </summary>
public static class ProofComparison
{
	/// <summary>
	/// What has changed between two readings, on the numbers DRARIMEX could take in
	/// both. A measurement a reading doesn't have is left out — it is never
	/// reported as "unchanged", because nothing was measured.
	///
	/// Readings that rendered in a different app have timed different things, so
	/// the app render is left out rather than compared.
	/// </summary>
	public static IReadOnlyList<ProofChange> Compare(ProofReading before, ProofReading after)
		=> ProofMetric.All
			.Where(m => before[m.Id] is not null && after[m.Id] is not null)
			.Where(m => m.Id != ProofMetric.AppRender
				|| before.Context.GetValueOrDefault("app") == after.Context.GetValueOrDefault("app"))
			.Select(m => new ProofChange(m, before[m.Id].Value, after[m.Id].Value))
			.ToList();
}

/// <summary>
/// How Windows last started, and what that means in seconds. Null when Windows has
/// no reading to give — a freshly installed machine, where DRARIMEX will say so
/// rather than show a number it invented.
/// </summary>
public sealed record StartupTiming(DateTimeOffset StartedAt, double Seconds);

/// <summary>
/// Takes a reading: what is already known about the machine, plus the timings
/// DRARIMEX can run on it.
/// </summary>
public sealed class ProofRunner(IProofProbe probe)
{
	/// <summary>
	/// When startupApps is null, that metric is left out of the reading. ct is passed to every
	/// probe call, so cancelling stops the reading between steps.
	/// </summary>
	public async Task<ProofReading> TakeAsync(HardwareProfile pc,
		IProgress<string>? progress = null, CancellationToken ct = default,
		int? startupApps = null)
	{
		// Only measured metrics get a key here, because Compare treats a missing key as not
		// measured.
		var values = new Dictionary<string, double>();
		var context = new Dictionary<string, string>();

		// What is already known about this machine costs nothing to read.
		var display = pc.Displays.FirstOrDefault(x => x.IsPrimary) ?? pc.Displays.FirstOrDefault();
		// A rate of 0 means it is unknown, so it is not recorded.
		if (display is { CurrentHz: > 0 }) values[ProofMetric.Refresh] = display.CurrentHz;

		if (startupApps is { } apps) values[ProofMetric.StartupApps] = apps;

		// When no system drive is known, this falls back to the first drive.
		var drive = pc.SystemDrive ?? pc.Drives.FirstOrDefault();
		// Bytes are divided by 1024³ and rounded to one decimal: 53,687,091,200 bytes gives 50.0.
		if (drive is { SizeBytes: > 0 })
			values[ProofMetric.FreeSpace] = Math.Round(drive.FreeBytes / 1024.0 / 1024 / 1024, 1);

		// How long the last start took, as Windows timed it.
		progress?.Report("Reading start-up time");
		var startup = await probe.StartupAsync(ct);
		// A null result leaves start-up out, rather than storing zero.
		if (startup is not null)
		{
			values[ProofMetric.Startup] = Math.Round(startup.Seconds, 1);
			// The "o" format writes a round-trip timestamp that can be parsed back exactly.
			context["bootAt"] = startup.StartedAt.ToString("o");
		}

		// DRARIMEX's own tests, best of a few at each, run one after another so they
		// never share the machine. Each runs off the UI thread (so this still works
		// in the GUI) and can be stopped
		// between one and the next.
		progress?.Report("Rendering on the processor");
		// Three runs at 3840×2160, kept to two decimals.
		values[ProofMetric.CpuRender] = Math.Round(
			await probe.RunAsync(() => Benchmarks.CpuRender(3, 3840, 2160, ct), ct), 2);

		progress?.Report("Measuring memory speed");
		// Five runs, matching the metric's best-of-five wording.
		values[ProofMetric.Memory] = Math.Round(
			await probe.RunAsync(() => Benchmarks.MemoryCopy(5, 512, ct), ct), 1);

		// A creative app DRARIMEX can ask to render, preferring the main one.
		var app = pc.Apps.Where(a => a.Category != AppCategory.Gaming && probe.CanRenderIn(a))
			.OrderByDescending(a => a == pc.MainCreativeApp)
			.FirstOrDefault();
		// OrderByDescending on a bool puts the main creative app first, so it wins over any other
		// app that can render.
		if (app is not null)
		{
			progress?.Report($"Rendering a test scene in {app.Name}");
			// When the app gives no time, both the value and the "app" context stay unset, so
			// Compare never sees one without the other.
			if (await probe.AppRenderSecondsAsync(app, ct) is { } appSeconds)
			{
				values[ProofMetric.AppRender] = Math.Round(appSeconds, 1);
				context["app"] = app.Name;
			}
		}

		// Context that isn't a measurement but is how a comparison gets explained:
		// what the memory was running at, the screen's refresh rate and the main app.
		if (pc.Memory.ConfiguredMts > 0)
			context["memoryMts"] = pc.Memory.ConfiguredMts.ToString();
		if (display is { CurrentHz: > 0 })
			context["displayHz"] = display.CurrentHz.ToString();
		if (pc.MainCreativeApp is { } main)
			context["mainApp"] = main.Name;

		return new ProofReading { Values = values, Context = context };
	}
}

/*
 * Grades a machine for gaming from its hardware profile. Of first rates the strongest discrete
 * graphics card by its model name through GpuTier, then moves that grade one step for display
 * resolution and one step for low memory, and clamps it to 0..5. Alongside the grade it keeps a
 * sentence explaining the result. Signature combines the grade with target fps and the
 * weak-processor and weak-memory flags into the key that the auto-apply record compares.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Drarimex.Core.Hardware;

namespace Drarimex.Core.Games
{
    /// <summary>
    /// How capable a machine is for gaming, as a number between 0 and 5 with a word for it.
    ///
    /// The number is what a person compares. The reasoning and every detail that produced it are
    /// still returned, so the screen can show them to anyone who disagrees with the grade.
    /// </summary>
    public sealed record GamingPower(int Tier, string GpuName, bool HasDlss,
        int Width, int Height, int RefreshHz,
        int Threads, double RamGb, string Why)
    {
        /// <summary>
        /// Indexes TierNames directly, so Tier must be 0..5; Of guarantees that by clamping.
        /// </summary>
        public string TierName => TierNames[Tier];

        /// <summary>
        /// Never below 60: a 50 Hz display targets 60, and a 144 Hz display targets 144.
        /// </summary>
        public int TargetFps => Math.Max(60, RefreshHz);

        /// <summary>Fewer than eight hardware threads.</summary>
        public bool WeakCpu => Threads is > 0 and < 8;

        /// <summary>
        /// Everything a profile depends on: tier, target fps, and whether the processor or the
        /// memory is weak.
        ///
        /// Tier alone is too coarse: a 60 Hz and a 240 Hz display can be the same tier.
        /// </summary>
        public string Signature => $"{Tier}|{TargetFps}|{(WeakCpu ? 1 : 0)}|{(RamGb is > 0 and < 8 ? 1 : 0)}";

        public static GamingPower Of(HardwareProfile p)
        {
            // Takes the highest-rated discrete card; when there is none, it falls back to the
            // primary GPU, which may also be null.
            GpuInfo? gpu = p.Gpus.Where(g => g.IsDiscrete).OrderByDescending(g => GpuTier(g.Name, g.IsDiscrete)).FirstOrDefault()
                           ?? p.PrimaryGpu;
            DisplayInfo? display = p.Displays.FirstOrDefault(d => d.IsPrimary) ?? p.Displays.FirstOrDefault();

            // Without any display, it assumes 1920×1080 at 60 Hz.
            int width = display?.Width ?? 1920, height = display?.Height ?? 1080;
            int refresh = display is null ? 60 : Math.Max(display.CurrentHz, display.MaxHz);
            int tier = gpu is null ? 0 : GpuTier(gpu.Name, gpu.IsDiscrete);
            string name = gpu?.Name ?? "no graphics card found";
            // The sentence opens with the card's own rating, before any adjustment.
            string why = $"{name} rates {TierNames[tier].ToLowerInvariant()}";

            // Resolution is work: a card that is strong at 1080p can be weak at 4K.
            long pixels = (long)width * height;
            // Example: 2560×1440 is 3,686,400 pixels, neither at least 7,464,960 nor at most
            // 2,073,600, so the tier stays. At 1080p, tier 0 and tier 5 are not raised.
            if (pixels >= 7464960L) { tier--; why += $", one step down for {width}×{height}"; }
            else if (pixels <= 1920L * 1080 && tier is > 0 and < 5) { tier++; why += $", one step up as {width}×{height} is light"; }

            // Less than 12 GB of system memory holds a game back.
            if (p.Memory.TotalGb is > 0 and < 12) { tier--; why += $", one step down for {p.Memory.TotalGb:0} GB of memory"; }

            // Clamping keeps, for example, a tier-0 machine with 8 GB of memory at 0 instead of
            // -1.
            tier = Math.Clamp(tier, 0, TierNames.Length - 1);
            bool dlss = gpu is not null && gpu.Vendor == GpuVendor.Nvidia && Regex.IsMatch(gpu.Name, "RTX", RegexOptions.IgnoreCase);

            return new GamingPower(tier, name, dlss,
                width, height, refresh, p.Cpu.Threads, p.Memory.TotalGb, why + ".");
        }

        /// <summary>The names of the tiers, from 0 to 5.</summary>
        public static readonly string[] TierNames =
            { "Basic", "Entry", "Mid-range", "High", "Very high", "Top tier" };

        /// <summary>
        /// The tier of a graphics card, read from its model name: 0 is integrated graphics on its
        /// own, 1..5 are discrete cards from Basic to Top tier.
        /// </summary>
        public static int GpuTier(string name, bool discrete)
        {
            string n = name.ToUpperInvariant();
            int? Model(string pattern)
            {
                var m = Regex.Match(n, pattern);
                // Returns the first captured number, or null when the pattern does not occur.
                return m is { Success: true } ? int.Parse(m.Groups[1].Value) : null;
            }

            // Example: RTX 3070 Laptop gives 70 → 4, the 3070 rule keeps 4, and laptop lowers it
            // to 3. An RTX 2080 gives 4 and an RTX 4090 gives 5.
            if (Model(@"RTX\s*(\d{4})") is { } rtx)
            {
                int generation = rtx / 1000, number = rtx % 100;
                int tier = number switch { >= 90 => 5, >= 80 => 5, >= 70 => 4, >= 60 => 3, _ => 2 };
                if (generation == 2) tier = number >= 80 ? 4 : number >= 70 ? 3 : 2;
                if (generation == 3 && number == 70) tier = 4;
                if (n.Contains("LAPTOP") || n.Contains("MOBILE")) tier--;
                return Math.Clamp(tier, 1, 5);
            }

            // GTX 1060 and above rate 2; a GTX 970, since 970 < 1060, rates 1.
            if (Model(@"GTX\s*(\d{3,4})") is { } gtx) return gtx >= 1060 ? 2 : 1;

            // The hundreds digit picks the tier: RX 7900 → 9 → 5, and RX 6600 → 6 → 3. For the
            // 9000 family, the last two digits decide: RX 9070 → 70 → 4.
            if (Model(@"RX\s*(\d{4})") is { } rx)
            {
                int family = rx / 1000;
                int tier = family switch
                {
                    9 => rx % 100 >= 70 ? 4 : rx % 100 >= 60 ? 3 : 2,
                    7 => (rx / 100) % 10 switch { 9 => 5, >= 7 => 4, >= 6 => 3, _ => 2 },
                    6 => (rx / 100) % 10 switch { >= 8 => 4, >= 7 => 3, >= 6 => 3, _ => 1 },
                    5 => (rx / 100) % 10 >= 7 ? 2 : 1,
                    _ => 1,
                };
                return tier;
            }

            // Runs after the four-digit test, and the word boundary keeps a four-digit number from
            // matching here.
            if (Model(@"RX\s*(\d{3})\b") is not null) return 1; // RX 500 series and older

            // Example: Arc A770 → 3, and Arc A380 → 1.
            if (n.Contains("ARC") && Model(@"\b[AB](\d{3})\b") is { } arc)
                return arc >= 700 ? 3 : arc >= 500 ? 3 : 1;

            if (n.Contains("780M") || n.Contains("890M") || n.Contains("880M")) return 1; // Radeon iGPUs

            // An unrecognized discrete card rates 1, and integrated graphics rates 0.
            return discrete ? 1 : 0;
        }
    }
}

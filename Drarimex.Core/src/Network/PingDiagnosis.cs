/*
 * Turns repeated TCP round-trip times into a diagnosis of lag. Each PingResult holds one
 * target's samples, with null for an attempt that got no answer, and derives median ping, jitter,
 * loss and a verdict from the answered samples every time they are read. PingDiagnosis.Of takes
 * the router, internet and region results together and checks them in a fixed order: router,
 * internet loss, internet speed, then region distance. It returns the first cause that applies.
 * Static lists supply the internet and region destinations.
 */

namespace Drarimex.Core.Network;

/// <summary>A set of TCP round trips to one destination.</summary>
/// <param name="Target">What was pinged.</param>
/// <param name="Samples">The latency of each attempt, null where it got no answer.</param>
public sealed record PingResult(PingTarget Target, IReadOnlyList<double?> Samples)
{
    /// <summary>
    /// Rebuilt on every read and kept in attempt order with the lost attempts dropped. Jitter
    /// therefore compares neighbouring answers across a gap: for samples 10, null, 30 it measures
    /// one step of 20.
    /// </summary>
    List<double> Answered => Samples.OfType<double>().ToList();

    /// <summary>Whether anything answered at all.</summary>
    public bool Reached => Answered.Count > 0;

    /// <summary>The middle answer in milliseconds, which one unlucky attempt cannot move.</summary>
    public double Ping => Median(Answered);

    /// <summary>The average step between consecutive answers. Jitter is what makes a fast connection feel unreliable, more than its speed does.</summary>
    public double Jitter
    {
        get
        {
            var a = Answered;
            // With fewer than two answers there is no step, and Average would throw on an empty
            // sequence. For answers 10, 30, 20 the steps are 20 and 10, so the jitter is 15.
            return a.Count < 2 ? 0 : a.Zip(a.Skip(1), (x, y) => Math.Abs(x - y)).Average();
        }
    }

    /// <summary>Percentage of attempts that never answered.</summary>
    public double LossPercent => Samples.Count == 0 ? 0 : 100.0 * Samples.Count(s => s is null) / Samples.Count;

    /// <summary>The slowest answer, which is what a spike looks like before it turns into loss.</summary>
    public double Worst => Answered.DefaultIfEmpty().Max();

    /// <summary>A word for how the measurement plays: the router is judged on being quick, steady and lossless; anything further out is great under 40 ms, good under 80, playable under 130 and high beyond that.</summary>
    public string Verdict => !Reached ? "No answer" : Target.Kind switch
    {
        PingKind.Router => Ping <= 5 && Jitter <= 3 && LossPercent == 0 ? "Clean"
                         : Ping <= 15 && LossPercent < 5 ? "Uneven" : "Poor",
        _ => Ping < 40 ? "Great" : Ping < 80 ? "Good" : Ping < 130 ? "Playable" : "High"
    };

    /// <summary>
    /// Yields 0 when nothing answered, so Ping reads 0 for an unreached target. Callers check
    /// Reached before trusting it, as Verdict and Of do.
    /// </summary>
    static double Median(List<double> v)
    {
        if (v.Count == 0) return 0;

        // For 10, 30, 20 the sorted middle is 20. An even count averages the two middles: 10, 20,
        // 30, 40 gives 25.
        var sorted = v.OrderBy(x => x).ToList();
        return sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }
}

/// <summary>Tells apart the three things that make a game feel bad: a weak Wi-Fi link, a connection to the internet, and distance to the game's servers.</summary>
public static class PingDiagnosis
{
    /// <summary>
    /// The regions Drarimex measures, as the DNS names of AWS regional DynamoDB
    /// endpoints.
    /// </summary>
    public static IReadOnlyList<PingTarget> Regions { get; } =
    [
        new("us-east", "US East (Virginia)", "dynamodb.us-east-1.amazonaws.com", 443, PingKind.Region),
        new("us-central", "US Central (Ohio)", "dynamodb.us-east-2.amazonaws.com", 443, PingKind.Region),
        new("us-west", "US West (Oregon)", "dynamodb.us-west-2.amazonaws.com", 443, PingKind.Region),
        new("mexico", "Mexico", "dynamodb.mx-central-1.amazonaws.com", 443, PingKind.Region),
        new("brazil", "Brazil (São Paulo)", "dynamodb.sa-east-1.amazonaws.com", 443, PingKind.Region),
        new("eu-west", "Europe West (Ireland)", "dynamodb.eu-west-1.amazonaws.com", 443, PingKind.Region),
        new("eu-central", "Europe Central (Frankfurt)", "dynamodb.eu-central-1.amazonaws.com", 443, PingKind.Region),
        new("asia", "Asia (Tokyo)", "dynamodb.ap-northeast-1.amazonaws.com", 443, PingKind.Region),
        new("oceania", "Oceania (Sydney)", "dynamodb.ap-southeast-2.amazonaws.com", 443, PingKind.Region)
    ];

    /// <summary>Two public IPs answering TCP on port 443.</summary>
    public static IReadOnlyList<PingTarget> Internet { get; } =
    [
        new("cloudflare", "Internet (Cloudflare)", "1.1.1.1", 443, PingKind.Internet),
        new("google", "Internet (Google)", "8.8.8.8", 443, PingKind.Internet)
    ];

    /// <summary>What the answers mean together, and what to do. <paramref name="onWifi"/> only changes the advice: an unsteady router on a cable is a cable or port problem, on Wi-Fi it is the radio.</summary>
    public static (string Title, string Advice) Of(IReadOnlyList<PingResult> results, bool onWifi)
    {
        // Takes the first router result even if it never answered. The router check below then
        // skips it through its Reached test.
        var router = results.FirstOrDefault(r => r.Target.Kind == PingKind.Router);
        // Among the internet targets that answered, the one with the lowest median is the one
        // judged. A single reachable target is enough to continue.
        var nearestInternet = results.Where(r => r.Target.Kind == PingKind.Internet && r.Reached)
                                     .OrderBy(r => r.Ping).FirstOrDefault();
        var regions = results.Where(r => r.Target.Kind == PingKind.Region && r.Reached).OrderBy(r => r.Ping).ToList();

        // Only the outside targets decide this. A router that answers does not count as internet.
        if (nearestInternet is null && regions.Count == 0)
            return ("No internet connection", "Nothing outside this PC answered. Check the cable or Wi-Fi, then restart the router if it persists.");

        // These limits are looser than the router's "Clean" verdict: a 10 ms router reads "Uneven"
        // but passes here. This check runs first so that a shaky local link is not blamed on the
        // provider. A router at 20 ms on Wi-Fi gives the Wi-Fi title.
        if (router is { Reached: true } && (router.Ping > 15 || router.Jitter > 8 || router.LossPercent >= 5))
            return onWifi
                ? ("Your Wi-Fi is the weak link",
                   $"Even the router, a few meters away, takes {router.Ping:0} ms and jumps by {router.Jitter:0} ms. That unevenness reaches every game. The Wi-Fi tab shows why and what helps; a network cable fixes it outright.")
                : ("The link to your router is uneven",
                   $"The router takes {router.Ping:0} ms and jumps by {router.Jitter:0} ms, which a cable normally never does. Try another cable or port on the router.");

        // Reached only when the router passed the check above. Loss is judged on the fastest
        // internet target alone: 1 lost of 20 attempts is 5%, which counts.
        var lost = nearestInternet is { LossPercent: >= 5 } ? nearestInternet : null;
        if (lost != null)
            return ("Your connection is dropping packets",
                    $"{lost.LossPercent:0}% of messages to the internet got no answer. That's on your internet provider's side: restart the router, and if it persists, tell the provider.");

        // A 45 ms internet target with 20 ms jitter trips this check. The advice then appends the
        // jitter clause.
        if (nearestInternet is { } slow && (slow.Ping > 60 || slow.Jitter > 15))
            return ("Your internet connection is slow to answer",
                    $"The internet takes {slow.Ping:0} ms before any game server is involved{(slow.Jitter > 15 ? $", and jumps by {slow.Jitter:0} ms" : "")}. If someone is streaming or downloading at home, that is the usual cause; otherwise it's the provider.");

        if (regions.Count > 0)
        {
            // The regions are sorted by ascending median, so the first one is the fastest
            // answering. At 95 ms it reads as distance, and at 50 ms as ready.
            var best = regions[0];  // closest region on the game network
            return best.Ping >= 80
                ? ("The distance is the delay",
                   $"Your connection itself is fine, but the closest game region, {best.Target.Name}, is {best.Ping:0} ms away. Pick it in games that let you choose; nothing on this PC can shorten the distance.")
                : ("Your connection is ready for online games",
                   $"Steady all the way to the router and the internet. The closest game region is {best.Target.Name} at {best.Ping:0} ms: pick it in games that let you choose.");
        }

        // Reached when the internet answered well but no region answered.
        return ("Your connection is steady", "The router and the internet answered quickly and evenly.");
    }
}

/*
 * Window titles and CPU time for the demo's processes. CPU time grows from the moment the object
 * is made, each process at its own pace, so the focus list shows one busy model and one idle one.
 * A pid the demo does not run has neither.
 */
namespace Drarimex.App.Platform;

/// <summary>Titles and CPU time of the demo processes in <see cref="ProcessWatcher"/>.</summary>
internal sealed class DemoWindowInfo : IWindowInfo
{
    private static readonly Dictionary<int, (string Title, double Cores)> Windows = new()
    {
        [7101] = ("Pavilion facade.3dm - Rhino 8 Commercial", 2.4),
        [7102] = ("Canopy study.3dm - Rhino 8 Commercial", 0.05),
        [7201] = ("Counter-Strike 2", 3.1),
        [7301] = ("", 0.02),
    };

    private readonly DateTime _start = DateTime.UtcNow;

    public string? Title(int pid) => Windows.TryGetValue(pid, out var w) && w.Title.Length > 0 ? w.Title : null;

    public TimeSpan? CpuTime(int pid) =>
        Windows.TryGetValue(pid, out var w) ? TimeSpan.FromSeconds((DateTime.UtcNow - _start).TotalSeconds * w.Cores) : null;
}

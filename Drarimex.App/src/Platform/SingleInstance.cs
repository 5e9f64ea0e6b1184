/*
 * Keeps one copy of Drarimex per Windows session. The first copy creates two named events and
 * waits on them on the thread pool: one asks it to show its window, the other to quit. A later
 * copy finds the events already there, sets "show" and goes away; --quit sets "quit". The
 * callbacks run off the UI thread, so the caller hands them to its dispatcher.
 */
namespace Drarimex.App.Platform;

/// <summary>The claim of the running copy, held until it is disposed at exit.</summary>
public sealed class SingleInstance : IDisposable
{
    // Local\ keeps each signed-in user's copy to their own session.
    private const string ShowName = @"Local\Drarimex.Show";
    private const string QuitName = @"Local\Drarimex.Quit";

    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _quit;
    private readonly RegisteredWaitHandle _showWait;
    private readonly RegisteredWaitHandle _quitWait;

    private SingleInstance(EventWaitHandle show, EventWaitHandle quit, Action onShow, Action onQuit)
    {
        _show = show;
        _quit = quit;
        _showWait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => onShow(), null, Timeout.Infinite, executeOnlyOnce: false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => onQuit(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>
    /// Claims this session for this copy. When another copy already holds it, that copy is asked
    /// to show itself and null comes back.
    /// </summary>
    public static SingleInstance? Claim(Action show, Action quit)
    {
        var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName, out var first);
        if (!first)
        {
            showEvent.Set();
            showEvent.Dispose();
            return null;
        }
        return new SingleInstance(showEvent, new EventWaitHandle(false, EventResetMode.AutoReset, QuitName), show, quit);
    }

    /// <summary>Asks the running copy, if there is one, to quit.</summary>
    public static void QuitRunning()
    {
        if (!EventWaitHandle.TryOpenExisting(QuitName, out var quit)) return;
        using (quit) quit.Set();
    }

    public void Dispose()
    {
        _showWait.Unregister(null);
        _quitWait.Unregister(null);
        _show.Dispose();
        _quit.Dispose();
    }
}

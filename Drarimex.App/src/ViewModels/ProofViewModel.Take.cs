/*
 * The reading half of the Proof view. TakeAsync runs one reading through ProofRunner, with the
 * probe's steps shown as progress and the count of apps switched on at start-up, stores it, lists
 * the readings again and rebuilds everything the view shows from them.
 */
using Drarimex.Core.Proof;

namespace Drarimex.App.ViewModels;

public sealed partial class ProofViewModel
{
    /// <summary>
    /// Takes one reading now. A second start while one runs does nothing, and without a scanned
    /// PC there is nothing to measure against, which the error line says.
    /// </summary>
    private async Task TakeAsync()
    {
        if (IsRunning) return;
        if (_profile() is not { } pc)
        {
            Error = "Scan this PC first: the reading needs to know its screen, drive and apps.";
            return;
        }

        IsRunning = true;
        Error = null;
        RaiseSuggest();
        ShowProgress("Getting ready");
        try
        {
            // An unreadable start-up list leaves that one number out of the reading.
            int? startupApps = null;
            try { startupApps = _services.StartupApps.List().Count(e => e.Enabled); }
            catch (Exception) { /* left out */ }

            // Created here, on the view's thread, so each step is reported back on it.
            var progress = new Progress<string>(ShowProgress);
            var reading = await new ProofRunner(_services.ProofProbe)
                .TakeAsync(pc, progress, CancellationToken.None, startupApps);
            await _services.Proof.AddAsync(reading);
            _readings = await _services.Proof.ListAsync();
        }
        catch (Exception ex) { Error = "The reading stopped: " + ex.Message; }
        finally
        {
            IsRunning = false;
            Progress = "";
        }
        await RebuildAsync();
    }
}

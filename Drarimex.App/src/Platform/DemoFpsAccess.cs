/*
 * Fakes the turn-on flow in memory. Turning on goes straight to SignOutNeeded and never to Ready,
 * Start always returns null, and the status resets to Off on each run.
 */
namespace Drarimex.App.Platform;

/// <summary>Frame measurement where the real Windows tool isn't used: nothing is ever measured.</summary>
internal sealed class DemoFpsAccess : IFpsAccess
{
	private FpsAccess _status = FpsAccess.Off;

	public FpsAccess Status => _status;

	public string? TurnOn()
	{
		_status = FpsAccess.SignOutNeeded;
		return null;
	}

	public string? TurnOff()
	{
		_status = FpsAccess.Off;
		return null;
	}

	public IFpsMeter? Start(int pid) => null;
}

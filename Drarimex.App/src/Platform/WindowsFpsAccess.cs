/*
 * Decides whether frame-rate measurement can run, and runs it. WindowsFpsAccess checks that the
 * bundled tool exists and that the user holds the group or administrator rights, and it grants
 * those rights by running net.exe elevated. Start hands out a PresentMonMeter only when that
 * status is Ready. The meter launches the tool for one process id, feeds each stdout line to a
 * reader under a lock, and turns stderr lines into a capped log and a user-facing problem text.
 * Disposing the meter kills the tool and runs it once more to end the named session.
 */
namespace Drarimex.App.Platform;

using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using Drarimex.Core.Localization;
using Drarimex.Core.Sensors;

/// <summary>The game window's frames a second, measured by running the bundled PresentMon console tool and reading its one-line-a-frame output from stdout. Measuring needs membership of Performance Log Users (or administrator rights); turning it on asks an administrator to add the current user to that group.</summary>
internal sealed class WindowsFpsAccess : IFpsAccess
{
	private static readonly SecurityIdentifier PerfLogUsers = new("S-1-5-32-559");
	private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

	/// <summary>Where "turned on" is remembered between runs.</summary>
	private readonly string _stateFile = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "frame-rates.json");

	/// <summary>
	/// Reads false when the file is missing, unreadable or malformed; the setter creates the folder
	/// first and still throws on other IO failures.
	/// </summary>
	private bool TurnedOn
	{
		get
		{
			try
			{
				return File.Exists(_stateFile)
					&& JsonSerializer.Deserialize<State>(File.ReadAllText(_stateFile))?.TurnedOn == true;
			}
			catch (Exception ex) when (ex is JsonException or IOException) { return false; }
		}
		set
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
			File.WriteAllText(_stateFile, JsonSerializer.Serialize(new State(value)));
		}
	}

	/// <summary>
	/// Checked on every call against the current identity, whose groups are fixed at sign-in, so a
	/// group just added doesn't count until the user signs in again.
	/// </summary>
	private static bool HasRights()
	{
		using WindowsIdentity me = WindowsIdentity.GetCurrent();
		WindowsPrincipal mine = new(me);
		return mine.IsInRole(PerfLogUsers) || mine.IsInRole(Admins);
	}

	/// <summary>
	/// Checks run in this order: a missing tool wins, then held rights, then the remembered choice.
	/// With the tool present, no rights and a file saying turned on, the result is SignOutNeeded.
	/// </summary>
	public FpsAccess Status => !File.Exists(Tool) ? FpsAccess.Missing
		: HasRights() ? FpsAccess.Ready
		: TurnedOn ? FpsAccess.SignOutNeeded
		: FpsAccess.Off;

	public string? TurnOn()
	{
		// With rights already held, no elevation prompt is shown; only the choice is remembered.
		if (HasRights()) { TurnedOn = true; return null; }
		string? bad = Group("/add");
		if (bad == null) TurnedOn = true;
		return bad;
	}

	public string? TurnOff()
	{
		// Always asks to remove the group membership, even when rights come from administrator
		// membership; the remembered choice is cleared only on success.
		string? bad = Group("/delete");
		if (bad == null) TurnedOn = false;
		return bad;
	}

	/// <summary>Adds the current user to or removes them from Performance Log Users, found by its SID because the group's name differs on non-English Windows.</summary>
	private static string? Group(string verb)
	{
		try
		{
			// Keeps only the part after the last backslash of the translated account name, which
			// is the group's localized name.
			string group = ((NTAccount)PerfLogUsers.Translate(typeof(NTAccount))).Value.Split('\\')[^1];
			using WindowsIdentity me = WindowsIdentity.GetCurrent();
			using Process? net = Process.Start(new ProcessStartInfo(
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe"),
				$"localgroup \"{group}\" \"{me.Name}\" {verb}")
			{ UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
			if (net == null) return "Windows didn't start the change.";
			// Waits at most 30 seconds; on timeout the process is left running and an error text
			// is returned.
			if (!net.WaitForExit(30000)) return "Windows took too long to make the change.";
			// Exit codes 0 and 2 both count as success; any other code is reported with its
			// number.
			return net.ExitCode is 0 or 2 ? null : $"Windows couldn't make the change (code {net.ExitCode}).";
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
		{
			// This filter comes before the general catch, so this native error code gets the
			// cancelled-prompt text instead of the raw message.
			return "Nothing changed: the administrator prompt was cancelled.";
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
			or IdentityNotMappedException or SystemException)
		{
			return "Windows couldn't make the change: " + ex.Message;
		}
	}

	/// <summary>
	/// Status is evaluated again here, so if the tool has been removed or the rights lost since the
	/// last check, the result is null instead of a meter.
	/// </summary>
	public IFpsMeter? Start(int pid) => Status != FpsAccess.Ready ? null : new PresentMonMeter(pid);

	/// <summary>The remembered choice, as the file keeps it.</summary>
	private sealed record State(bool TurnedOn);

	/// <summary>The PresentMon console tool, shipped beside the program.</summary>
	public static string Tool => Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");
}

/// <summary>One game being measured. PresentMon runs as the current user, not elevated, which works once the user is in Performance Log Users.</summary>
internal sealed class PresentMonMeter : IFpsMeter
{
	public static string Log => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "frame-rate-tool.log");

	/// <summary>
	/// One session name shared by every meter: starting stops any existing session with this name,
	/// and Dispose ends it by this name.
	/// </summary>
	private const string Session = "DrarimexFrameRate";

	/// <summary>Reads the tool's output, one line a frame.</summary>
	private readonly PresentMonReader _reader = new();
	private readonly object _lock = new();
	private readonly Process? _process;
	/// <summary>
	/// Written by the stderr handler outside the lock and read by Problem from other threads.
	/// </summary>
	private string? _problem;

	/// <summary>How many of the tool's error lines have been written to its log; at most 200 are kept.</summary>
	private int _logged;

	/// <summary>
	/// Failures of the caught kinds don't throw out of the constructor: they are kept in _problem,
	/// and _process stays null when the start itself failed.
	/// </summary>
	public PresentMonMeter(int pid)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Log)!);
			// Overwrites the log on every new meter, so it holds only the latest measurement;
			// write failures are ignored.
			File.WriteAllText(Log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} measuring process {pid}{Environment.NewLine}");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		try
		{
			_process = Process.Start(new ProcessStartInfo(WindowsFpsAccess.Tool,
				$"--process_id {pid} --output_stdout --no_console_stats --no_track_input --no_track_gpu " +
				$"--session_name {Session} --stop_existing_session --terminate_on_proc_exit")
			{ UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
			if (_process == null) { _problem = "The frame-rate tool didn't start."; return; }
			_process.OutputDataReceived += (_, e) =>
			{
				if (e.Data == null) return;
				// Output events arrive on pool threads, so the reader is touched only under _lock,
				// the same lock the Stats and CurrentFps getters take.
				lock (_lock) _reader.Line(e.Data);
			};
			_process.ErrorDataReceived += (_, e) =>
			{
				string? line = e.Data;
				if (line == null || line.Length == 0) return;
				lock (_lock)
				{
					// Counts every non-empty line but writes only the first 200, which caps the
					// log's size when the tool repeats errors.
					if (_logged++ < 200)
						try { File.AppendAllText(Log, line + Environment.NewLine); }
						catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				}
				// A rights message replaces any earlier problem text; a line starting with "error"
				// sets the text only when none is recorded yet.
				if (line.Contains("access denied", StringComparison.OrdinalIgnoreCase)
					|| line.Contains("Performance Log Users", StringComparison.OrdinalIgnoreCase))
					_problem = "Windows refused frame-rate measurement. Sign out and back in once after turning it on.";
				else if (line.StartsWith("error", StringComparison.OrdinalIgnoreCase) && _problem == null)
					_problem = "The frame-rate tool couldn't read this game.";
			};
			// Reading starts only after both handlers are attached, so no early line is missed.
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
		{
			_problem = "The frame-rate tool didn't start: " + ex.Message;
		}
	}

	public FrameStats Stats { get { lock (_lock) return _reader.Build(); } }

	public double? CurrentFps { get { lock (_lock) return _reader.CurrentFps; } }

	/// <summary>
	/// When the tool has exited without a single frame reading, this fallback text is returned even
	/// if stderr reported nothing.
	/// </summary>
	public string? Problem => _problem ?? (Stopped && CurrentFps == null ? "The frame-rate tool stopped before any frames arrived." : null);

	public bool Stopped
	{
		// A meter whose tool never started counts as stopped, and so does one where HasExited
		// throws.
		get { try { return _process == null || _process.HasExited; } catch (InvalidOperationException) { return true; } }
	}

	public void Dispose()
	{
		if (_process == null) return;
		try
		{
			if (!_process.HasExited)
			{
				_process.Kill();               // the tool can't clean up its own session on a forced exit
				// Waits up to 3 seconds for the kill, then runs the tool again to end the named
				// session, waiting up to 5 more seconds. A tool that has already exited skips this
				// step.
				_process.WaitForExit(3000);
				using Process? end = Process.Start(new ProcessStartInfo(WindowsFpsAccess.Tool,
					$"--session_name {Session} --terminate_existing_session")
				{ UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
				end?.WaitForExit(5000);
			}
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
		// Runs even when the cleanup above failed, because that catch swallows those failures.
		_process.Dispose();
	}
}

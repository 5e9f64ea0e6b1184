/*
 * Gives a work mode its access to power plans and to one program's priority and efficiency mode,
 * each found by process id and executable name.
 */
namespace Drarimex.Core.WorkModes;

/// <summary>The system settings a work mode reads and changes.</summary>
public interface IWorkModeSystem
{
    bool OnBattery { get; }

    (string Guid, string Name)? ActivePowerPlan();

    (string Guid, string Name)? FastPowerPlan();

    bool SetPowerPlan(string id);

    /// <summary>
    /// Getters return null when no value could be read; setters report success as a bool.
    /// </summary>
    ProcessPriority? GetPriority(int pid, string exeName);

    bool SetPriority(int pid, string exeName, ProcessPriority priority);

    bool? GetEfficiencyMode(int pid, string exeName);

    bool SetEfficiencyMode(int pid, string exeName, bool on);
}

/// <summary>How important one program is, as Task Manager measures it.</summary>
public enum ProcessPriority
{
    /// <summary>
    /// Numbers rise with importance, so an int cast orders them from Idle at 0 to RealTime at 5.
    /// </summary>
    RealTime     = 5,
    High         = 4,
    AboveNormal  = 3,
    Normal       = 2,
    BelowNormal  = 1,
    Idle         = 0,
}

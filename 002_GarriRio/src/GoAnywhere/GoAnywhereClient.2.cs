using GarriRio.Skybot;

namespace GarriRio.GoAnywhere;

/// <summary>
/// GoAnywhere's outcome when asked to confirm an action it has just been given. The
/// <see cref="NotConfirmed"/> value is reported as what it is: a command received, <b>not yet verified</b>.
/// </summary>
public enum GoAnywhereActionOutcome
{
    /// <summary>
    /// Only Confirmed counts as success; NotConfirmed means the command was received but its effect
    /// has not been verified.
    /// </summary>
    Confirmed,
    NotConfirmed,
    Rejected
}

/// <summary>
/// GoAnywhere job actions. They are not interchangeable.
/// </summary>
public enum GoAnywhereVerb
{
    /// <summary>Start the job in a new run.</summary>
    Rerun,

    /// <summary>Stop execution.</summary>
    Cancel,

    /// <summary>Pause the run.</summary>
    Pause,

    /// <summary>Resume a paused run.</summary>
    Resume
}

/*
 * Defines a named timer preset that pairs a duration with the action taken when it ends.
 */
namespace WinNotch.Modules.TimerStopwatch.Model;

public sealed record TimerTemplate(string Name, TimeSpan Duration, TimerEndAction EndAction = TimerEndAction.SoundAndMessage);

public enum TimerEndAction
{
    SoundAndMessage,
    MessageOnly,
    LockPc,
    Sleep,
    Shutdown,
    Repeat,
    OpenTarget
}

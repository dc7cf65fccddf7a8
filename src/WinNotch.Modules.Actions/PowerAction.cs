/*
 * Lists power and session actions, each with an explicit value from 0 to 4.
 */
namespace WinNotch.Modules.Actions;

public enum PowerAction
{
    Lock = 0,
    Sleep = 1,
    SignOut = 2,
    Restart = 3,
    Shutdown = 4
}

/*
 * Verifies that hotkey strings parse into RegisterHotKey modifier flags plus a virtual-key code,
 * or into null when that call could not accept them.
 */
using WinNotch.App.Shell;
using Xunit;

namespace WinNotch.Tests;

public class ShellTests
{
    /// <summary>
    /// Case and spaces are ignored. Space maps to 0x20, F12 to 0x7B, and letters and digits to
    /// their uppercase character.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+Space", HotkeyGesture.Control | HotkeyGesture.Alt, 0x20u)]
    [InlineData("Ctrl+Shift+S", HotkeyGesture.Control | HotkeyGesture.Shift, (uint)'S')]
    [InlineData("ctrl + alt + n", HotkeyGesture.Control | HotkeyGesture.Alt, (uint)'N')]
    [InlineData("Win+F12", HotkeyGesture.Win, 0x7Bu)]
    [InlineData("Alt+5", HotkeyGesture.Alt, (uint)'5')]
    public void Gesture_ParsesModifiersAndKey(string gesture, uint modifiers, uint key)
        => Assert.Equal((modifiers, key), HotkeyGesture.Parse(gesture));

    [Theory]
    [InlineData("Ctrl+Alt")]        // no key
    [InlineData("Ctrl+A+B")]        // two keys
    [InlineData("Ctrl+Pause")]      // unknown key
    [InlineData("F25")]
    public void Gesture_RefusesWhatRegisterHotKeyCannotTake(string gesture)
        => Assert.Null(HotkeyGesture.Parse(gesture));
}

/*
 * Turns a text gesture into the modifier mask and virtual-key code that RegisterHotKey expects.
 * Modifier names are matched case-insensitively in English and German, and exactly one
 * non-modifier key is required. Example: "Ctrl+Alt+N" yields modifiers Control|Alt = 0x3 and key
 * 78.
 */
using System;

namespace WinNotch.App.Shell;

/// <summary>Zerlegt Gesten wie "Ctrl+Alt+Space" in RegisterHotKey-Modifizierer und virtuellen Tastencode.</summary>
public static class HotkeyGesture
{
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    /// <summary>null, wenn die Geste keine oder eine unbekannte Taste nennt.</summary>
    public static (uint Modifiers, uint Key)? Parse(string gesture)
    {
        uint modifiers = 0;
        uint? key = null;
        // Empty pieces are dropped, so "Ctrl++N" parses like "Ctrl+N". A repeated modifier just
        // ORs the same bit again.
        foreach (var part in gesture.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "strg" or "control": modifiers |= Control; break;
                case "alt": modifiers |= Alt; break;
                case "shift" or "umschalt": modifiers |= Shift; break;
                case "win": modifiers |= Win; break;
                default:
                    // A second key, as in "A+B", or an unknown name makes the whole gesture
                    // invalid.
                    if (key is not null || KeyOf(part) is not { } k) return null;
                    key = k;
                    break;
            }
        }
        // A gesture made only of modifiers, or an empty string, has no key and yields null.
        return key is { } vk ? (modifiers, vk) : null;
    }

    private static uint? KeyOf(string name)
    {
        var upper = name.ToUpperInvariant();
        // Buchstaben und Ziffern haben ihren ASCII-Code als virtuellen Tastencode.
        if (upper.Length == 1 && char.IsAsciiLetterOrDigit(upper[0])) return upper[0];
        if (upper == "SPACE") return 0x20;
        // F1 to F24 map onto consecutive codes: "F5" gives 0x70 + 5 - 1 = 0x74. "F0" and "F25"
        // fall through to null.
        if (upper.Length is 2 or 3 && upper[0] == 'F' && int.TryParse(upper[1..], out var f) && f is >= 1 and <= 24)
            return (uint)(0x70 + f - 1);
        return null;
    }
}

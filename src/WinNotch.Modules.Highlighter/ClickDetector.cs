/*
 * Turns polled button states into click events: Update compares each button with the previous poll
 * and reports it only on the change from up to down.
 */
using System;
using System.Collections.Generic;

namespace WinNotch.Modules.Highlighter;

public enum ClickKind { Left, Right }

/// <summary>Erkennt Klick-Flanken in einem Poll-Takt, ohne System-Hooks.</summary>
public sealed class ClickDetector
{
    private bool _left, _right;
    public IReadOnlyList<ClickKind> Update(bool leftDown, bool rightDown)
    {
        // The list is created only when a press occurs, and polls without a press return the
        // shared empty array.
        List<ClickKind>? edges = null;
        if (leftDown && !_left) (edges ??= new()).Add(ClickKind.Left);
        if (rightDown && !_right) (edges ??= new()).Add(ClickKind.Right);
        _left = leftDown;
        _right = rightDown;
        return edges ?? (IReadOnlyList<ClickKind>)Array.Empty<ClickKind>();
    }
}

namespace WinNotch.Modules.Dashboard;

using System.Collections.Generic;
using WinNotch.Core;

/// <summary>One placed widget: which catalog entry, at which size.</summary>
public sealed record WidgetEntry(string Key, WidgetSize Size);

/// <summary>A catalog entry: what can be placed, the sizes it can take, which
/// module mounts it, and the glyph shown while editing.</summary>
public sealed record WidgetOption(
    string Key,
    string Name,
    string Glyph,
    IReadOnlyList<WidgetSize> Sizes,
    string Module);

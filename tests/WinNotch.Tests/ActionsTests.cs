using System.Runtime.CompilerServices;
using System.Xml.Linq;
using WinNotch.Modules.Actions;
using Xunit;

namespace WinNotch.Tests;

public class ActionsTests
{
    // The views pass the action as a string that the view model parses case-sensitively
    // (Enum.TryParse<PowerAction>); a misspelt parameter makes its button do nothing.
    [Theory]
    [InlineData("ActionsView.xaml", "RunCommand")]
    [InlineData("ActionsWidget.xaml", "RunFromWidgetCommand")]
    public void EveryPowerActionHasAButtonWhoseParameterParses(string file, string command)
    {
        var xaml = XDocument.Load(Path.Combine(RepoDir(), "src", "WinNotch.Modules.Actions", file));
        var parsed = xaml.Descendants()
            .Where(e => (string?)e.Attribute("Command") == $"{{Binding {command}}}")
            .Select(e => Enum.TryParse<PowerAction>((string?)e.Attribute("CommandParameter"), out var a) ? a : (PowerAction?)null)
            .ToList();
        Assert.Equal(Enum.GetValues<PowerAction>().Cast<PowerAction?>(), parsed.Order());
    }

    private static string RepoDir([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));
}

/*
 * Checks the command-line side of the IPC protocol. Parse lowercases the verb, accepts long and
 * short options in any order, and returns null with a German message for an empty, unknown or
 * misspelt command. Send is expected to fail without a running notch.
 */
using WinNotch.Core.Ipc;
using Xunit;

namespace WinNotch.Tests;

public class IpcProtocolTests
{
    [Fact]
    public void Parse_ReadsOptionsInAnyOrder()
    {
        // -s is the short form that fills Source, and --sticky takes no value.
        var r = IpcProtocol.Parse(["Activity", "--value", "3/5", "--title", "Build", "-s", "ci", "--priority", "80", "--sticky"], out _)!;
        Assert.Equal("activity", r.Command);
        Assert.Equal(("Build", "3/5", "ci", 80, true), (r.Title, r.Value, r.Source, r.Priority, r.Sticky));
    }

    [Theory]
    [InlineData(new string[0], "Kein Befehl angegeben.")]
    [InlineData(new[] { "alarm" }, "Unbekannter Befehl: alarm")]
    [InlineData(new[] { "alert", "--farbe", "rot" }, "Unbekannte Option: --farbe")]
    public void Parse_RefusesUnknownVerbsAndOptions(string[] args, string error)
    {
        Assert.Null(IpcProtocol.Parse(args, out var e));
        Assert.Equal(error, e);
    }

    [Theory]
    [InlineData("abc")]
    [InlineData(null)]
    public void Parse_LeavesBadOrMissingPriorityNull(string? value)
    {
        // A non-numeric priority, or one with no following argument, leaves Priority null instead
        // of failing the whole parse.
        string[] args = value is null ? ["activity", "--priority"] : ["activity", "--priority", value];
        var r = IpcProtocol.Parse(args, out _)!;
        Assert.Null(r.Priority);
    }

    [Fact]
    public void Parse_TrailingOptionTakesEmptyValue()
        => Assert.Equal("", IpcProtocol.Parse(["alert", "--title"], out _)!.Title);

    [Fact]
    public void Send_WithoutRunningNotch_ReturnsFalse()
        => Assert.False(IpcProtocol.Send(new IpcRequest { Title = "x" }, 100));
}

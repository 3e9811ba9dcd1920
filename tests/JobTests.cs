/*
 * Drives the whole plug-in through Host and the example game. The tests check the load message,
 * creation of the driver on the first G press, self-ending revolver and knife runs with their
 * lengths, immediate restoration on interruptions, and a full unload.
 */
using Xunit;

namespace Tests;

public sealed class JobTests
{
    [Fact]
    public void LoadPatchesTheHolderSoThatPressingGCreatesTheDriver()
    {
        using Host host = new(15);
        Assert.Contains(" loaded; press G with ", host.Log);
        // A frame without G leaves the holder with no InspectDriver, and the G press creates it.
        host.Game.Frame();
        Assert.Null(host.Driver);
        host.Inspect();
        Assert.NotNull(host.Driver);
    }

    [Fact]
    public void RevolverIsPosedAndEndsByItself6Point8SecondsAfterItStarts()
    {
        using Host host = new(15);
        host.Inspect();
        host.Game.Run(1);
        Assert.Contains("Revolver", host.Game.Moved());
        // The revolver's start line reports 24 bounds.
        Assert.Contains(" inspection started; bounds=24;", host.Log);
        // The pose starts 0.18 s after G.
        Assert.InRange(host.RunUntilBack(), 0.18f + 6.8f, 0.18f + 6.8f + 0.05f);
    }

    [Theory]
    [InlineData(53u)]
    [InlineData(68u)]
    public void KnifeIsPosedAndEndsByItselfAfter5Point2Seconds(uint gear)
    {
        using Host host = new(gear);
        host.Inspect();
        host.Game.Run(1);
        Assert.Contains("Knife", host.Game.Moved());
        Assert.Contains($"(ID {gear})", host.Log);
        // The knife must be back between 5.2 and 5.25 s of game time, with no error logged along
        // the way.
        Assert.InRange(host.RunUntilBack(), 5.2f, 5.25f);
        Assert.DoesNotContain("[Error", host.Log);
    }

    [Theory]
    [InlineData("Menu")]
    [InlineData("Charge")]
    [InlineData("Attack")]
    [InlineData("Unwield")]
    [InlineData("Destroy")]
    [InlineData("Cleanup")]
    public void AnInterruptionRestoresThePoseAtOnceAndEndsTheInspection(string interruption)
    {
        using Host host = new(53);
        host.Inspect();
        host.Game.Run(2);
        Assert.True(host.Posed);
        host.Game.Apply(interruption);
        // The pose is undone within the same call that applied the interruption, before any
        // further frame.
        Assert.Empty(host.Game.Moved());
        host.Game.Run(1);
        // A further second shows the inspection does not resume.
        Assert.Empty(host.Game.Moved());
    }

    [Fact]
    public void UnloadRestoresThePoseAndRemovesTheDriverAndThePatches()
    {
        using Host host = new(15);
        host.Inspect();
        host.Game.Run(2);
        Assert.True(host.Posed);
        // Unloading mid-pose restores the bones at once and removes the driver, and a later G
        // press no longer creates one.
        host.Plugin.Unload();
        Assert.Empty(host.Game.Moved());
        Assert.Null(host.Driver);
        host.Inspect();
        host.Game.Run(1);
        Assert.Null(host.Driver);
        Assert.Empty(host.Game.Moved());
    }
}

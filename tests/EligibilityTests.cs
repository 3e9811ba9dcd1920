/*
 * Checks which held weapons the plug-in inspects and what keeps or stops the pose. Each case
 * builds a Host for one gear id, presses G through Host.Inspect, runs game time, and reads
 * Host.Posed. Host.Posed is true while Game.Moved reports anything moved. The setup delegate given
 * to Host runs before Plugin.Load, so any change it makes to the weapon is in place when the
 * plug-in first sees it.
 */
using System;
using System.Text.RegularExpressions;
using Example;
using Gear;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class EligibilityTests
{
    [Theory]
    [InlineData(15u, "Inventory_15", true)]
    [InlineData(68u, "Inventory_68", true)]
    [InlineData(20u, "OfflineGear_ID_20", false)]
    public void GearIsKnownByItsOfflineIdOrByTheChecksumOfItsOfflineBlock(uint gear, string instanceId, bool posed)
    {
        using Host host = new(gear, game => (game.Item.TryCast<BulletWeapon>()?.GearIDRange ??
            game.Item.TryCast<MeleeWeaponFirstPerson>().GearIDRange).PlayfabItemInstanceId = instanceId);
        host.Inspect();
        host.Game.Run(1);
        Assert.Equal(posed, host.Posed);
    }

    /// <summary>
    /// With at = 0 the change is made before G, so it must stop the inspection from starting. With
    /// at = 2 the pose is confirmed first, so the change must end an inspection already running.
    /// </summary>
    [Theory]
    [InlineData(15u, 0f, "Fire")]
    [InlineData(15u, 2f, "MovePosX")]
    [InlineData(53u, 2f, "FreeLookVertical")]
    [InlineData(15u, 2f, "Run")]
    [InlineData(53u, 2f, "Walk")]
    [InlineData(53u, 2f, "Switch")]
    public void HeldInputMovementLocomotionOrAnotherWeaponBlocksOrEndsIt(uint gear, float at, string change)
    {
        using Host host = new(gear);
        Game game = host.Game;
        if (at > 0)
        {
            host.Inspect();
            game.Run(at);
            Assert.True(host.Posed);
        }
        // The change string is tried as a locomotion state name first ("Run", "Walk"). "Switch"
        // wields a second knife, and any other name is applied as an input.
        if (Enum.TryParse(change, out PlayerLocomotion.PLOC_State state)) game.Agent.Locomotion.m_currentStateEnum = state;
        else if (change == "Switch") game.Holder.WieldedItem = OtherKnife();
        else game.Apply(change);
        if (at == 0) host.Inspect();
        // Half a second after the change, nothing may still be moved.
        game.Run(0.5f);
        Assert.False(host.Posed);
    }

    /// <summary>
    /// Each case breaks one rig piece: it renames the hammer's mesh, renames the R_Index1 bone, or
    /// marks the right-hand IK solver as not initiated. It then expects the exact skip warning in
    /// the log and no pose.
    /// </summary>
    [Theory]
    [InlineData(15u, "hammer", "the weapon bounds or hammer are unavailable.")]
    [InlineData(15u, "finger", "the right-hand finger rig is unavailable.")]
    [InlineData(15u, "arm", "the weapon or hand rig is unavailable.")]
    [InlineData(53u, "arm", "right-arm bone hierarchy was unavailable or unsuitable.")]
    public void AMissingPartIsSkippedWithAWarningAndNothingPosed(uint gear, string missing, string warning)
    {
        using Host host = new(gear);
        if (missing == "hammer") host.Bone("Stock_Revolver_Hammer_1").GetComponent<MeshFilter>().sharedMesh.name = "Cylinder";
        else if (missing == "finger") host.Bone("R_Index1").name = "R_Bone1";
        else host.Game.Holder.FPSArms.m_rightHandIK.solver.initiated = false;
        host.Inspect();
        host.Game.Run(1);
        // Regex.Escape keeps the periods and hyphens in the warning literal. The [^]]* part
        // accepts any text after "Warning:" inside the bracket.
        Assert.Matches(@"\[Warning:[^]]*\] Inspect skipped: " + Regex.Escape(warning), host.Log);
        Assert.False(host.Posed);
    }

    /// <summary>
    /// Builds a separate knife flagged as first person, enabled and wielded, so the holder wields a
    /// different item than the one it started with.
    /// </summary>
    private static MeleeWeaponFirstPerson OtherKnife()
    {
        MeleeWeaponFirstPerson knife = new GameObject("OtherKnife").AddComponent<MeleeWeaponFirstPerson>();
        knife.IsFirstPerson = knife.IsEnabled = knife.m_isWielded = true;
        return knife;
    }
}

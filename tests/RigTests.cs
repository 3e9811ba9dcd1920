/*
 * Tests the rig helpers on real GameObjects built with Game.Node: the capture, restore and seal
 * rules of TransformLease, and how FingerChain.Find chooses among same-named chains.
 */
using Example;
using MastabaInspect;
using MastabaInspect.Knives;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class RigTests
{
    [Fact]
    public void LeaseRestoresOnceSkipsAReparentedTransformAndKeepsAPoseTheGameSetAfterSeal()
    {
        Transform parent = new GameObject("Parent").transform;
        Transform bone = Game.Node(parent, "Bone", new Vector3(1, 2, 3));
        Quaternion rotation = Quaternion.AngleAxis(30, Vector3.up);
        bone.localRotation = rotation;
        TransformLease lease = new();

        // Restore returns the captured local pose once. A second Restore with no new Capture
        // leaves the later change alone.
        lease.Capture(bone);
        bone.localPosition = new Vector3(4, 5, 6);
        lease.Restore();
        Assert.Equal(new Vector3(1, 2, 3), bone.localPosition);
        bone.localPosition = new Vector3(4, 5, 6);
        lease.Restore();
        Assert.Equal(new Vector3(4, 5, 6), bone.localPosition);

        // After the bone is moved under another parent, Restore does not touch it.
        lease.Capture(bone);
        bone.SetParent(new GameObject("Other").transform, false);
        bone.localPosition = new Vector3(7, 8, 9);
        lease.Restore();
        Assert.Equal(new Vector3(7, 8, 9), bone.localPosition);

        bone.SetParent(parent, false);
        // Captured at (7, 8, 9) and 30°. After Seal, Restore returns the rotation to 30° but keeps
        // the position (2, 2, 2) set after sealing.
        lease.Capture(bone);
        bone.localPosition = new Vector3(1, 1, 1);
        bone.localRotation = Quaternion.AngleAxis(60, Vector3.up);
        lease.Seal();
        bone.localPosition = new Vector3(2, 2, 2);
        lease.Restore();
        Assert.Equal(new Vector3(2, 2, 2), bone.localPosition);
        Assert.Equal(rotation, bone.localRotation);
    }

    [Fact]
    public void FindTakesTheChainNearestTheHandAndNeedsEveryJoint()
    {
        Transform hand = new GameObject("Hand").transform;
        // Three four-joint index chains hang from the hand: one under a palm node offset 0.02, one
        // directly on the hand, and one under a wrist node offset 0.01. Find picks the direct
        // chain, whose first joint is nearest.
        Chain(Game.Node(hand, "Palm", new Vector3(0, 0, 0.02f)), "Palm_Index", 4);
        Chain(hand, "R_Index", 4);
        Chain(Game.Node(hand, "Wrist", new Vector3(0, 0, 0.01f)), "Wrist_Index", 4);
        Chain(hand, "R_Middle", 2);
        Assert.Equal("R_Index1", FingerChain.Find(hand, "index", 1).Name);
        // The middle chain has only two joints, so Find returns null.
        Assert.Null(FingerChain.Find(hand, "middle", 2));
    }

    /// <summary>
    /// Each new joint is a child of the previous one, named stem plus 1 up to joints, and placed at
    /// the previous joint's position plus (0, −0.005, 0.03).
    /// </summary>
    private static void Chain(Transform joint, string stem, int joints)
    {
        for (int j = 1; j <= joints; j++) joint = Game.Node(joint, stem + j, joint.position + new Vector3(0, -0.005f, 0.03f));
    }
}

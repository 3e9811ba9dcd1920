/*
 * Drives a timed inspection pose for one particular wielded first-person bullet weapon.
 * BeforeHolderUpdate runs at most once per frame. It checks eligibility, keeps or stops a running
 * inspection, and on request binds both arms, two right-hand fingers and the hammer, gathers the
 * weapon's bounds and turns off relax posing. AfterHolderLateUpdate also runs at most once per
 * frame. After a short preparation delay it captures the rig through leases, samples Motion by
 * elapsed time and writes arm, weapon and finger transforms. Both entry points call RestorePose
 * first, and Stop releases the bindings and hands back the relax setting.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Gear;
using MastabaInspect.Knives;
using UnityEngine;

namespace MastabaInspect.Firearms;

internal sealed class RevolverController
{
    private readonly ManualLogSource log;
    /// <summary>
    /// Lease over the weapon root transform. It is captured before each posed frame and sealed
    /// after the writes, like the arm and finger leases.
    /// </summary>
    private readonly TransformLease rootPose = new();
    /// <summary>
    /// Holding any of these buttons in FPS focus makes Eligible fail, so pressing one ends a
    /// running inspection.
    /// </summary>
    private static readonly InputAction[] InterruptActions =
    {
        InputAction.Fire, InputAction.Aim, InputAction.Action,
        InputAction.WieldPrimary, InputAction.WieldSecondary,
        InputAction.Reload, InputAction.Modifier, InputAction.Forward,
        InputAction.Swap, InputAction.Slot1, InputAction.Slot2,
        InputAction.Slot3, InputAction.Slot4, InputAction.Slot5,
        InputAction.Slot6, InputAction.Slot7, InputAction.OpenBackpackWheel,
        InputAction.OpenItemWheel
    };
    private FirstPersonItemHolder holder;
    private BulletWeapon weapon;
    private ArmBinding rightArm;
    private ArmBinding leftArm;
    private Camera itemCamera;
    private FingerChain indexFinger;
    private FingerChain thumb;
    private Transform hammer;
    /// <summary>
    /// Corners of every visible mesh's bounds, eight per mesh, in the weapon's local space.
    /// </summary>
    private Vector3[] boundPoints;
    /// <summary>
    /// Buffer with one entry per boundPoints corner, filled once with each corner's offset from the
    /// right hand in MuzzleAlign axes, for PresentationPivot.
    /// </summary>
    private System.Numerics.Vector3[] cameraOffsets;
    /// <summary>
    /// Camera-local hand target, solved on the first posed frame of an inspection;
    /// presentationReady marks it as valid.
    /// </summary>
    private System.Numerics.Vector3 presentationPivot;
    private bool presentationReady;
    private bool poseStarted;
    private bool relaxationLeased;
    /// <summary>
    /// RelaxPoseEnabled as it was before the inspection turned it off; relaxationLeased says
    /// whether Stop still has to give it back.
    /// </summary>
    private bool previousRelaxation;
    private float prepareUntil;
    private float startedAt;
    private bool active;
    /// <summary>
    /// Frame stamps: each entry point does its work at most once per Time.frameCount, even if it is
    /// called again that frame.
    /// </summary>
    private int updateFrame = -1;
    private int poseFrame = -1;

    internal RevolverController(ManualLogSource log) => this.log = log;

    internal void BeforeHolderUpdate(FirstPersonItemHolder current, bool requested)
    {
        if (updateFrame == Time.frameCount)
            return;
        updateFrame = Time.frameCount;
        try
        {
            // Restores through the leases before anything else reads the rig this frame.
            RestorePose();
            // An ineligible frame ends the inspection, whether or not one was running.
            if (!Eligible(current, out BulletWeapon candidate))
            {
                Stop();
                return;
            }
            if (active)
            {
                // A running inspection ends when the wielded weapon changes or the pose has lasted
                // Motion.DURATION. Otherwise DontRelax is called each frame.
                if (candidate != weapon || (poseStarted && Time.time - startedAt >= Motion.DURATION))
                    Stop();
                else
                    holder.DontRelax();
                return;
            }
            // A new inspection begins only on request; nothing is bound before that.
            if (!requested)
                return;
            PlayerFPSBody body = current.FPSArms;
            // Checks the rig before any field is assigned, so returning here leaves the controller
            // as it was.
            if (!body || !current.m_ItemLayerCamera || !candidate.MuzzleAlign ||
                !ArmBinding.CanBind(body.m_rightHandIK, candidate.transform) ||
                !ArmBinding.CanBind(body.m_leftHandIK, candidate.transform))
            {
                log.LogWarning("Inspect skipped: the weapon or hand rig is unavailable.");
                return;
            }
            holder = current;
            weapon = candidate;
            rightArm = new ArmBinding(body.m_rightHandIK);
            leftArm = new ArmBinding(body.m_leftHandIK);
            indexFinger = FingerChain.Find(rightArm.HandTransform, "index", FingerKind.Index);
            thumb = FingerChain.Find(rightArm.HandTransform, "thumb", FingerKind.Thumb);
            // Fields are already assigned at this point, so Stop is needed to clear them.
            if (indexFinger is null || thumb is null)
            {
                log.LogWarning("Inspect skipped: the right-hand finger rig is unavailable.");
                Stop();
                return;
            }
            List<Vector3> points = new();
            // Only meshes on active objects with an enabled renderer add bounds. The hammer is
            // picked from these same meshes by its mesh name prefix.
            foreach (MeshFilter filter in candidate.GetComponentsInChildren<MeshFilter>())
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!filter.sharedMesh || !filter.gameObject.activeInHierarchy || !renderer || !renderer.enabled)
                    continue;
                Bounds bounds = filter.sharedMesh.bounds;
                if (filter.sharedMesh.name.StartsWith("Stock_Revolver_Hammer_1", StringComparison.Ordinal))
                    hammer = filter.transform;
                // The three low bits of i choose the sign on each axis, so i covers all eight box
                // corners. For example, i = 5 (binary 101) gives center + (+x, -y, +z) extents.
                // Each corner goes from mesh space to world space, then into the weapon's local
                // space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    points.Add(candidate.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)));
                }
            }
            // Framing needs at least one bounds point, and the thumb pose needs the hammer.
            if (points.Count == 0 || !hammer)
            {
                log.LogWarning("Inspect skipped: the weapon bounds or hammer are unavailable.");
                Stop();
                return;
            }
            boundPoints = points.ToArray();
            cameraOffsets = new System.Numerics.Vector3[boundPoints.Length];
            itemCamera = current.m_ItemLayerCamera;
            // Relax posing is switched off globally; the lease flag makes Stop restore the saved
            // value.
            previousRelaxation = FirstPersonItemHolder.RelaxPoseEnabled;
            relaxationLeased = true;
            FirstPersonItemHolder.RelaxPoseEnabled = false;
            holder.OnTensedAction();
            holder.DontRelax();
            // Sprint is forced to Idle with a 0.14 s transition, because AfterHolderLateUpdate
            // waits for Idle before posing.
            if (holder.m_currentState == FPItemStateName.Sprint)
            {
                holder.ChangeState(FPItemStateName.Idle);
                holder.StartTransition(0.14f);
            }
            prepareUntil = Time.time + 0.18F;
            poseStarted = false;
            presentationReady = false;
            active = true;
            log.LogInfo("R66 inspection preparing: right-hand grip, presentation framing enabled.");
        }
        catch (Exception exception) { log.LogError(exception); Stop(); }
    }

    internal void AfterHolderLateUpdate()
    {
        // Does nothing when inactive or when it has already run this frame.
        if (!active || poseFrame == Time.frameCount)
            return;
        poseFrame = Time.frameCount;
        try
        {
            RestorePose();
            // Rechecks eligibility and weapon identity, because the state can change between the
            // two entry points.
            if (!itemCamera || !weapon || !hammer || !Eligible(holder, out BulletWeapon current) ||
                current != weapon || (poseStarted && Time.time - startedAt >= Motion.DURATION))
            {
                Stop();
                return;
            }
            Transform camera = itemCamera.transform;
            Transform weaponTransform = weapon.transform;
            if (!poseStarted)
            {
                // While preparing, the frame returns after restoring and leaves the game's own
                // pose in place. startedAt is set on the first frame both conditions pass, so
                // motion time counts from then.
                if (Time.time < prepareUntil || holder.m_currentState != FPItemStateName.Idle)
                    return;
                startedAt = Time.time;
                poseStarted = true;
                log.LogInfo($"R66 inspection started; bounds={boundPoints.Length}; duration={Motion.DURATION}; cameraFOV={itemCamera.fieldOfView:F1}.");
            }
            // Every transform written below is captured first, so RestorePose can undo it next
            // frame.
            rightArm.Capture();
            leftArm.Capture();
            indexFinger.Capture();
            thumb.Capture();
            rootPose.Capture(weaponTransform);
            PoseKey sample = Motion.Sample(Time.time - startedAt);
            // Motion.Rotation gives a camera-relative direction. turn is the world rotation taking
            // MuzzleAlign onto that direction, blended from identity to full by sample.Weight.
            Quaternion directionRotation = camera.rotation * ArmBinding.ToUnity(Motion.Rotation(sample));
            Quaternion turn = Quaternion.Slerp(Quaternion.identity,
                directionRotation * Quaternion.Inverse(weapon.MuzzleAlign.rotation), sample.Weight);
            Vector3 handBefore = rightArm.HandPosition;
            if (!presentationReady)
            {
                // Two viewport points at depth 1 are turned into camera-local space to give the
                // left, right, bottom and top of the framing area. One point is near the lower
                // left, the other at the right, a little above middle height. The near bound sits
                // 0.02 past the near clip plane.
                Vector3 left = camera.InverseTransformPoint(itemCamera.ViewportToWorldPoint(new Vector3(0.10F, 0.04F, 1)));
                Vector3 right = camera.InverseTransformPoint(itemCamera.ViewportToWorldPoint(new Vector3(0.90F, 0.56F, 1)));
                ViewFrame frame = new(left.x, right.x, left.y, right.y,
                    itemCamera.nearClipPlane + 0.02F);
                for (int i = 0; i < boundPoints.Length; i++)
                {
                    // Each corner becomes an offset from the right hand, expressed in
                    // MuzzleAlign's axes.
                    Vector3 offset = weapon.MuzzleAlign.InverseTransformDirection(
                        weaponTransform.TransformPoint(boundPoints[i]) - handBefore);
                    cameraOffsets[i] = new System.Numerics.Vector3(offset.x, offset.y, offset.z);
                }
                presentationPivot = Motion.PresentationPivot(cameraOffsets, frame);
                presentationReady = true;
            }
            // As Weight goes from 0 to 1, the hand target moves in camera space from the hand's
            // current spot to the presentation pivot.
            System.Numerics.Vector3 targetBefore = System.Numerics.Vector3.Lerp(
                ArmBinding.ToNumerics(camera.InverseTransformPoint(handBefore)), presentationPivot, sample.Weight);
            Vector3 translation = camera.TransformPoint(ArmBinding.ToUnity(targetBefore));
            // The weapon keeps its offset from the hand, turned by the same rotation, so it
            // follows wherever rightArm.Apply lands the hand.
            Vector3 delta = turn * (weaponTransform.position - handBefore);
            Quaternion rotation = turn * weaponTransform.rotation;
            Vector3 leftBefore = leftArm.HandPosition;
            // The released left hand aims at a viewport point below the bottom edge, at its
            // current depth but no nearer than 0.25. For example, a depth of 0.1 becomes 0.25.
            float leftDepth = Mathf.Max(0.25F, camera.InverseTransformPoint(leftBefore).z);
            Vector3 releaseTarget = itemCamera.ViewportToWorldPoint(new Vector3(
                0.12F, -0.35F, leftDepth));
            // A 25 degree tilt about the camera's right axis, written as a world rotation and
            // blended in by sample.Release.
            Quaternion releaseRotation = Quaternion.Slerp(Quaternion.identity,
                camera.rotation * Quaternion.AngleAxis(25F, Vector3.right) * Quaternion.Inverse(camera.rotation),
                sample.Release);
            // The right arm goes first because its resulting hand position, rightAfter, places the
            // weapon.
            Vector3 rightAfter = rightArm.Apply(translation, turn);
            leftArm.Apply(Vector3.Lerp(leftBefore, releaseTarget, sample.Release), releaseRotation);
            weaponTransform.SetPositionAndRotation(rightAfter + delta, rotation);

            Transform muzzle = weapon.MuzzleAlign;
            // side is +1 when the index finger base lies on the muzzle's right, else -1. The
            // pointing direction is muzzle forward, dipped by 0.24 of up, with a 0.035 lean toward
            // the finger's side.
            float side = Vector3.Dot(indexFinger.BasePosition - muzzle.position, muzzle.right) >= 0F ? 1 : -1;
            Vector3 pointing = (muzzle.forward - muzzle.up * 0.24F + muzzle.right * (side * 0.035F)).normalized;
            indexFinger.Straighten(pointing, sample.Fingers);
            // The thumb aims at a fixed point in the hammer's local space, raised 0.004 along the
            // hammer's up axis.
            Vector3 thumbBase = hammer.TransformPoint(new Vector3(0, 0.0262146F, -0.0105896F));
            thumb.Contact(thumbBase + hammer.up * 0.004F, sample.Fingers);
            // Seals come after all writes to these transforms.
            indexFinger.Seal();
            thumb.Seal();
            rootPose.Seal();
        }
        catch (Exception exception) { log.LogError(exception); Stop(); }
    }

    /// <summary>
    /// Returns true only when all of the following hold. The local player is alive and enabled, in
    /// level, with FPS focus, and is standing, walking or at a jump crest. The wielded item is an
    /// idle first-person bullet weapon that passes the gear check below. No interrupt button is
    /// held and there is no sideways input. candidate may be non-null even when false is returned.
    /// </summary>
    private static bool Eligible(FirstPersonItemHolder current, out BulletWeapon candidate)
    {
        candidate = null!;
        if (!current || !current.m_owner || !current.m_owner.IsLocallyOwned || !current.m_owner.Alive ||
            !current.m_owner.IsEnabled || !current.m_isSetup)
            return false;
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel ||
            FocusStateManager.CurrentState != eFocusState.FPS || !InputMapper.PlayerHasFocus ||
            InputMapper.Current == null || InputMapper.Current.FocusSwitchPause)
            return false;
        if (current.IsPlayingAnimationSequence || current.ItemIsBusy || current.ForceItemHidden ||
            current.ItemHiddenTrigger || current.ItemDownTrigger || current.ItemAimTrigger || !current.WieldedItem)
            return false;
        Player.PlayerLocomotion locomotion = current.m_owner.Locomotion;
        if (!locomotion || (locomotion.m_currentStateEnum != Player.PlayerLocomotion.PLOC_State.Stand &&
            locomotion.m_currentStateEnum != Player.PlayerLocomotion.PLOC_State.Walk &&
            locomotion.m_currentStateEnum != Player.PlayerLocomotion.PLOC_State.JumpCrest))
            return false;
        candidate = current.WieldedItem.TryCast<BulletWeapon>()!;
        if (!candidate || !candidate.IsFirstPerson || !candidate.IsEnabled || !candidate.m_isWielded ||
            candidate.IsReloading || candidate.FireButton || candidate.AimButtonHeld ||
            candidate.GearIDRange is null)
            return false;
        GearIDRange gearId = candidate.GearIDRange;
        // Gear with a different instance id still passes if its checksum matches gear built from
        // offline gear block 15's JSON. A missing block or empty JSON fails.
        if (gearId.PlayfabItemInstanceId != "OfflineGear_ID_15")
        {
            GameData.PlayerOfflineGearDataBlock? identity = GameData.PlayerOfflineGearDataBlock.GetBlock(15U);
            if (identity is null || string.IsNullOrEmpty(identity.GearJSON) ||
                new GearIDRange(identity.GearJSON).GetChecksum() != gearId.GetChecksum())
                return false;
        }
        foreach (InputAction action in InterruptActions)
        {
            if (InputMapper.GetButton(action, eFocusState.FPS))
                return false;
        }
        // The sideways axis must be within 0.01 of zero, so strafing blocks or ends the
        // inspection.
        return Math.Abs(InputMapper.GetAxis(InputAction.MovePosX, eFocusState.FPS)) < 0.01F;
    }

    /// <summary>
    /// Each nested finally makes every later Restore run even if an earlier one throws. The order
    /// is thumb, index finger, right arm, left arm, then weapon root. Null-conditional calls skip
    /// parts that are not bound.
    /// </summary>
    internal void RestorePose()
    {
        try { thumb?.Restore(); }
        finally
        {
            try { indexFinger?.Restore(); }
            finally
            {
                try { rightArm?.Restore(); }
                finally
                {
                    try { leftArm?.Restore(); }
                    finally
                    {
                        rootPose.Restore();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the flags before restoring. The finally block releases the relax lease and drops the
    /// bindings even if a restore throws.
    /// </summary>
    internal void Stop()
    {
        active = false;
        poseStarted = false;
        presentationReady = false;
        try { RestorePose(); }
        finally
        {
            if (relaxationLeased)
            {
                relaxationLeased = false;
                // The saved value is written back only while relax is still off, so a value set
                // elsewhere in the meantime is kept.
                if (!FirstPersonItemHolder.RelaxPoseEnabled)
                    FirstPersonItemHolder.RelaxPoseEnabled = previousRelaxation;
                if (holder)
                    holder.DontRelax();
            }
            // holder is kept; only the bindings made per inspection are dropped, and the next
            // start binds them again.
            weapon = null!;
            rightArm = null!;
            leftArm = null!;
            indexFinger = null!;
            thumb = null!;
            hammer = null!;
            itemCamera = null!;
            boundPoints = null!;
            cameraOffsets = null!;
        }
    }
}

/// <summary>
/// Camera-local framing bounds: Left and Right are x, Bottom and Top are y, and Near is the nearest
/// allowed depth. Passed to Motion.PresentationPivot.
/// </summary>
internal readonly record struct ViewFrame(float Left, float Right, float Bottom, float Top, float Near);

/*
 * Drives a knife inspect pose on the local player's first-person arm and wielded melee weapon.
 * Update runs every frame. It puts back last frame's bones, checks that inspecting is allowed,
 * matches the weapon to a supported knife profile and binds the arm bones, IK solver, camera and
 * grip geometry, then ticks the session. AfterHolderLateUpdate runs while the session is active.
 * It captures the native bones, zeroes the right-hand IK weights, poses shoulder, forearm and
 * hand, makes the weapon root follow the hand, rolls it about the grip axis and poses the fingers.
 * The poseApplied and weightsSaved flags tell RestorePose what to undo before the next capture,
 * and Stop and Fail drop the binding.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MastabaInspect.Knives;

/// <summary>
/// Binds at most one holder and weapon at a time. A non-null holder means a binding exists, and
/// Stop is the only place that clears it.
/// </summary>
internal sealed class KnifeController
{
    private readonly ManualLogSource log;
    /// <summary>
    /// Ticked with the time, the request flag and eligibility; its Active and Elapsed values decide
    /// whether the pose runs and which motion sample it uses.
    /// </summary>
    private readonly InspectSession session = new();
    /// <summary>
    /// Each lease is captured from the native bone before posing, sealed after posing and restored
    /// by RestorePose at the start of the next pass.
    /// </summary>
    private readonly TransformLease rootPose = new();
    private readonly TransformLease shoulderPose = new();
    private readonly TransformLease forearmPose = new();
    private readonly TransformLease handPose = new();
    /// <summary>
    /// Rebuilt on every Bind and cleared by Stop, so it only holds chains under the currently bound
    /// hand.
    /// </summary>
    private readonly List<FingerChain> fingers = new();
    /// <summary>
    /// Holding any of these actions makes BlockReason refuse, so firing, blocking, switching slots
    /// and similar input end or prevent an inspect.
    /// </summary>
    private readonly InputAction[] interruptActions =
    {
        InputAction.Fire, InputAction.MeleeHeavyAttackCharge, InputAction.MeleeBlock,
        InputAction.MeleeQuickAttack, InputAction.MeleeEquipToggle, InputAction.Interact,
        InputAction.CrouchToggle, InputAction.CrouchHold, InputAction.ADS,
        InputAction.OpenInventory, InputAction.WieldItemSlot1, InputAction.WieldItemSlot2,
        InputAction.WieldItemSlot3, InputAction.WieldItemSlot4, InputAction.OpenMap,
        InputAction.ToggleFlashlight
    };

    private FirstPersonItemHolder? holder;
    private Gear.MeleeWeaponFirstPerson? weapon;
    private Transform? root;
    private Transform? shoulder;
    private Transform? forearm;
    private Transform? hand;
    private Transform? bladeHead;
    private Transform? thumbBase;
    private Transform? thumbNext;
    private Camera? renderCamera;
    private RootMotion.FinalIK.IKSolverLimb? rightSolver;
    /// <summary>
    /// The solver's weights from the current frame, saved just before they are zeroed; weightsSaved
    /// says whether RestorePose must put them back.
    /// </summary>
    private float nativePositionWeight;
    private float nativeRotationWeight;
    private bool weightsSaved;
    /// <summary>
    /// Set once the IK weights are zeroed in a posed frame; RestorePose acts only while it is true.
    /// </summary>
    private bool poseApplied;
    /// <summary>
    /// Limits Fail to one error log per binding; it is cleared when a new inspect binds.
    /// </summary>
    private bool errorReported;
    private bool poseLogged;
    /// <summary>
    /// Fixed at bind time from the forearm-to-hand direction, the blade's forward and the camera's
    /// up, and passed to every PoseArm call.
    /// </summary>
    private float rollSign;
    /// <summary>
    /// 1 when the blade's right side faces the camera at bind time, otherwise -1.
    /// </summary>
    private float faceSign;
    /// <summary>
    /// Stored in the weapon root's local space so that the pivot and side follow the root after it
    /// is moved each frame.
    /// </summary>
    private Vector3 gripPivotLocal;
    private Vector3 gripSideLocal;
    private float gripHalfWidth;
    /// <summary>
    /// NaN until the first posed frame measures it; Bind resets it to NaN.
    /// </summary>
    private float gripRollDegrees;
    private KnifeProfile knifeProfile;
    /// <summary>
    /// 0 before any key pose is logged, then 2 or 3 for the last landmark reported.
    /// </summary>
    private int lastLoggedPose;

    internal KnifeController(ManualLogSource log) => this.log = log;

    /// <summary>
    /// The blade head's world rotation composed with the profile's frame rotation; the forward and
    /// right axes below are read from it.
    /// </summary>
    private Quaternion BladeRotation => bladeHead!.rotation * U(knifeProfile.FrameRotation);
    private Vector3 BladeForward => BladeRotation * Vector3.forward;
    private Vector3 BladeRight => BladeRotation * Vector3.right;

    internal void Update(FirstPersonItemHolder? current, bool requested)
    {
        try
        {
            // While another holder is bound, that holder's calls are ignored, so they neither stop
            // nor restore this binding.
            if (holder != null && holder != current) return;
            // If the given holder is not usable by the local player, the binding is dropped only
            // when it is the bound one.
            if (current == null || current.m_owner == null || !current.m_owner.IsLocallyOwned)
            {
                if (holder != null && holder == current) Stop();
                return;
            }

            // Undo the previous frame's bones and IK weights before any
            // eligibility check or new capture.
            RestorePose();

            if (!requested && !session.Active) return;
            if (!CanInspect(current, out Gear.MeleeWeaponFirstPerson? candidate))
            {
                Stop();
                return;
            }
            // The wielded melee weapon changed mid-inspect, so the old binding ends and a fresh
            // one is needed on a later request.
            if (session.Active && candidate != weapon)
            {
                Stop();
                return;
            }
            if (!session.Active)
            {
                // Unsupported knives and failed binds return quietly with the session still
                // inactive; Bind logs its own warnings.
                if (!TryGetKnife(candidate!, out KnifeProfile profile)) return;
                if (!Bind(current, candidate!, profile)) return;
                errorReported = false;
            }
            bool wasActive = session.Active;
            // Eligibility is passed as true because the checks above already passed for this
            // frame.
            session.Tick(Time.time, requested, eligible: true);
            if (!wasActive && session.Active)
            {
                log.LogInfo($"Inspect started: {knifeProfile.Name} (ID {knifeProfile.OfflineID}).");
            }
            // Whenever the tick leaves the session inactive, the binding made above is released
            // again.
            if (!session.Active) Stop();
        }
        catch (Exception ex) { Fail(ex); }
    }

    private bool CanInspect(FirstPersonItemHolder current,
                            out Gear.MeleeWeaponFirstPerson? candidate)
    {
        // True exactly when BlockReason finds no reason; the candidate is only non-null once the
        // wielded item has been cast.
        return BlockReason(current, out candidate) == null;
    }

    /// <summary>
    /// Checks conditions in order and returns the text of the first one that fails, or null when
    /// all pass.
    /// </summary>
    private string? BlockReason(FirstPersonItemHolder current,
                                out Gear.MeleeWeaponFirstPerson? candidate)
    {
        candidate = null;
        if (current == null) return "first-person holder unavailable";
        if (current.m_owner == null) return "holder owner unavailable";
        if (!current.m_owner.IsLocallyOwned) return "holder is not locally owned";
        if (!current.m_owner.Alive) return "player is not alive";
        if (!current.m_owner.IsEnabled) return "player IsEnabled=false";
        if (!current.m_isSetup) return "holder m_isSetup=false";
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            return "game state=" + GameStateManager.CurrentStateName;
        if (FocusStateManager.CurrentState != eFocusState.FPS)
            return "focus=" + FocusStateManager.CurrentState;
        if (!InputMapper.PlayerHasFocus) return "PlayerHasFocus=false";
        if (InputMapper.Current == null) return "input mapper unavailable";
        if (InputMapper.Current.FocusSwitchPause) return "FocusSwitchPause=true";
        if (current.IsPlayingAnimationSequence) return "IsPlayingAnimationSequence=true";
        if (current.ItemIsBusy) return "ItemIsBusy=true";
        if (current.ForceItemHidden || current.ItemHiddenTrigger || current.ItemDownTrigger)
            return $"item hidden/down: force={current.ForceItemHidden}, hidden={current.ItemHiddenTrigger}, down={current.ItemDownTrigger}";

        Player.PlayerLocomotion? locomotion = current.m_owner.Locomotion;
        if (locomotion == null)
            return "locomotion unavailable";
        // Only standing, crouching and running allow an inspect; any other locomotion state blocks
        // it.
        Player.PlayerLocomotion.PLOC_State state = locomotion.m_currentStateEnum;
        if (state != Player.PlayerLocomotion.PLOC_State.Stand &&
            state != Player.PlayerLocomotion.PLOC_State.Crouch &&
            state != Player.PlayerLocomotion.PLOC_State.Run)
            return $"locomotion={state}";
        if (!current.WieldedItem) return "no wielded item";
        // A null result means the wielded item is not a first-person melee weapon.
        candidate = current.WieldedItem.TryCast<Gear.MeleeWeaponFirstPerson>();
        if (candidate == null)
            return "wielded item is not a first-person melee weapon";
        if (!candidate.IsFirstPerson || !candidate.IsEnabled || !candidate.m_isWielded)
            return $"melee flags: firstPerson={candidate.IsFirstPerson}, enabled={candidate.IsEnabled}, wielded={candidate.m_isWielded}";
        if (candidate.CurrentStateName != Gear.eMeleeWeaponState.Idle)
            return "melee state=" + candidate.CurrentStateName;
        foreach (InputAction action in interruptActions)
            if (InputMapper.GetButton(action, eFocusState.FPS))
                return "held action=" + action;
        // A free-look vertical axis value of 0.01 or more in either direction counts as scroll
        // input and blocks inspecting.
        if (Math.Abs(InputMapper.GetAxis(InputAction.FreeLookVertical, eFocusState.FPS)) >= 0.01f)
            return "equipment scroll input";
        return null;
    }

    /// <summary>
    /// Matches by the offline instance id string first, then by comparing gear checksums; false
    /// leaves the profile at its default.
    /// </summary>
    private bool TryGetKnife(Gear.MeleeWeaponFirstPerson item, out KnifeProfile profile)
    {
        profile = default!;
        Gear.GearIDRange? gear = item.GearIDRange;
        if (gear == null) return false;
        foreach (KnifeProfile candidate in KnifeProfile.Supported)
            if (gear.PlayfabItemInstanceId == $"OfflineGear_ID_{candidate.OfflineID}")
            { profile = candidate; return true; }

        // Otherwise match the gear checksum against each supported offline gear template.
        uint wantsChecksum = gear.GetChecksum();
        // Rebuilds a GearIDRange from each supported template's JSON to compare checksums; blocks
        // that are missing or have empty JSON are skipped.
        foreach (KnifeProfile candidate in KnifeProfile.Supported)
        {
            GameData.PlayerOfflineGearDataBlock? block =
                GameData.PlayerOfflineGearDataBlock.GetBlock(candidate.OfflineID);
            if (block != null && !string.IsNullOrEmpty(block.GearJSON) &&
                new Gear.GearIDRange(block.GearJSON).GetChecksum() == wantsChecksum)
            { profile = candidate; return true; }
        }
        return false;
    }

    /// <summary>
    /// Validates parts, meshes, solver and bones, and assigns no fields until every check passes,
    /// so a false return changes nothing.
    /// </summary>
    private bool Bind(FirstPersonItemHolder current, Gear.MeleeWeaponFirstPerson item,
                      KnifeProfile profile)
    {
        Gear.GearPartHolder? parts = item.GearPartHolder;
        if (parts == null || current.m_ItemLayerCamera == null)
        {
            log.LogWarning("Inspect skipped: knife parts or first-person camera were unavailable.");
            return false;
        }
        MeshFilter? handleFilter = parts.MeleeHandlePart != null
            ? parts.MeleeHandlePart.GetComponentInChildren<MeshFilter>() : null;
        if (handleFilter == null || handleFilter.sharedMesh == null)
        {
            log.LogWarning("Inspect skipped: handle mesh unavailable.");
            return false;
        }
        // For knives with an integrated blade, the handle mesh also serves as the blade mesh.
        MeshFilter? bladeFilter = handleFilter;
        if (!profile.IntegratedBlade)
        {
            bladeFilter = parts.MeleeHeadPart != null
                ? parts.MeleeHeadPart.GetComponentInChildren<MeshFilter>() : null;
        }
        // The vertices are read further down for integrated blades, which needs a readable mesh.
        if (profile.IntegratedBlade && !handleFilter.sharedMesh.isReadable)
        {
            log.LogWarning("Inspect skipped: integrated knife mesh is not readable.");
            return false;
        }
        PlayerFPSBody? body = current.FPSArms;
        RootMotion.FinalIK.IKSolverLimb? solver =
            body != null && body.m_rightHandIK != null ? body.m_rightHandIK.solver : null;
        Transform? upperArm = solver?.bone1?.transform;
        Transform? forearm = solver?.bone2?.transform;
        Transform? hand = solver?.bone3?.transform;
        // Forearm must sit under the upper arm and the hand under the forearm, and none may sit
        // under the weapon, which is moved separately. Hand and forearm must also be over 0.01 m
        // apart (squared 0.0001) to give a direction.
        if (bladeFilter == null || solver == null || !solver.initiated ||
            upperArm == null || forearm == null || hand == null ||
            !forearm.IsChildOf(upperArm) ||
            !hand.IsChildOf(forearm) || upperArm.IsChildOf(item.transform) ||
            forearm.IsChildOf(item.transform) || hand.IsChildOf(item.transform) ||
            (hand.position - forearm.position).sqrMagnitude < 0.0001f)
        {
            log.LogWarning("Inspect skipped: right-arm bone hierarchy was unavailable or unsuitable.");
            return false;
        }

        holder = current;
        weapon = item;
        root = item.transform;
        shoulder = upperArm;
        this.forearm = forearm;
        this.hand = hand;
        bladeHead = bladeFilter.transform;
        knifeProfile = profile;
        rightSolver = solver;
        renderCamera = current.m_ItemLayerCamera;
        poseLogged = false;
        lastLoggedPose = 0;
        // N only converts types here; InspectMotion receives the raw forearm-to-hand vector.
        rollSign = InspectMotion.LiftRollSign(N(hand.position - forearm.position),
            N(BladeForward), N(renderCamera.transform.up));
        // For example, a dot product of 0.2 gives 1 and -0.1 gives -1; a dot product of exactly
        // zero counts as facing and gives 1.
        faceSign = Vector3.Dot(BladeRight, renderCamera.transform.position -
            bladeHead.position) >= 0f ? 1 : -1;
        FindThumbAxis();

        fingers.Clear();
        // The array position becomes the finger index; if no pinky chain is found, a "little"
        // chain is tried for index 4.
        string[] anchors = { "thumb", "index", "middle", "ring", "pinky" };
        for (int index = 0; index < anchors.Length; index++)
        {
            FingerChain? chain = FingerChain.Find(hand, anchors[index], index);
            if (chain == null && index == 4) chain = FingerChain.Find(hand, "little", index);
            if (chain != null) fingers.Add(chain);
        }
        // By default the grip center is the handle mesh bounds center and the half width is the
        // bounds' x extent.
        Bounds gripBounds = handleFilter.sharedMesh.bounds;
        Vector3 handleCenter = handleFilter.transform.TransformPoint(gripBounds.center);
        Vector3 observedGrip = item.RightHandGripTrans != null
            ? item.RightHandGripTrans.position : hand.position;
        float halfWidth = gripBounds.extents.x;
        // For integrated blades, the profile measures the grip from every vertex together with the
        // observed grip point in the handle's local space.
        if (profile.IntegratedBlade)
        {
            var vertices = handleFilter.sharedMesh.vertices;
            System.Numerics.Vector3[] points =
                new System.Numerics.Vector3[vertices.Length];
            for (int index = 0; index < points.Length; index++)
                points[index] = N(vertices[index]);
            (System.Numerics.Vector3 center, float half) = profile.MeasureGrip(points,
                N(handleFilter.transform.InverseTransformPoint(observedGrip)));
            handleCenter = handleFilter.transform.TransformPoint(U(center));
            halfWidth = half;
        }
        // Maps the profile's right axis from handle-local to world and then into root-local space.
        gripSideLocal = root.InverseTransformDirection(
            handleFilter.transform.TransformDirection(U(profile.Right)));
        // Measured as a world length, so any scale on the handle transform counts; with half 0.01
        // and a scale of 2 this gives 0.02.
        gripHalfWidth = handleFilter.transform.TransformVector(U(profile.Right) * halfWidth).magnitude;
        // Projects the observed grip onto the blade axis through the handle center: with the
        // center at the origin, forward (0,0,1) and the grip at (0.01,0,0.03), the pivot is
        // (0,0,0.03).
        Vector3 pivot = handleCenter + BladeForward *
            Vector3.Dot(observedGrip - handleCenter, BladeForward);
        gripPivotLocal = root.InverseTransformPoint(pivot);
        gripRollDegrees = float.NaN;
        // Missing thumb or index chains only give a warning; the blade roll still applies.
        if (!fingers.Exists(f => f.Kind == FingerKind.Thumb) ||
            !fingers.Exists(f => f.Kind == FingerKind.Index))
        {
            log.LogWarning("Inspect pinch: thumb/index chain unavailable; blade roll remains active.");
        }
        return true;
    }

    // Picks the thumb-named bone with a child that sits closest below the hand.
    private void FindThumbAxis()
    {
        thumbBase = null;
        thumbNext = null;
        int bestDepth = int.MaxValue;
        foreach (Transform candidate in hand!.GetComponentsInChildren<Transform>())
        {
            if (candidate == null || candidate.childCount == 0 ||
                candidate.name.IndexOf("thumb", StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Counts steps up to the hand; a bone more than 16 steps down, or outside the hand, is
            // rejected.
            int depth = 0;
            Transform? parent = candidate;
            while (parent != null && parent != hand && depth < 16) { depth++; parent = parent.parent; }
            // Depth ties keep the earlier bone found, because an equal depth does not replace it.
            if (parent != hand || depth >= bestDepth) continue;
            Transform bone2 = candidate.GetChild(0);
            // A first child closer than 0.0001 m would give no direction, so that bone is skipped.
            if ((bone2.position - candidate.position).sqrMagnitude < 1e-8f) continue;
            bestDepth = depth;
            thumbBase = candidate;
            thumbNext = bone2;
        }
    }

    // Runs after the holder's LateUpdate. The previous frame's bones are
    // restored first so the pose is rebuilt from the native one each frame.
    internal void AfterHolderLateUpdate(FirstPersonItemHolder? current)
    {
        // Runs only for the bound holder while a session is active.
        if (!session.Active || holder == null || holder != current) return;
        try
        {
            // Restoring first means the capture below records the native pose rather than last
            // frame's posed one.
            RestorePose();
            if (root == null || shoulder == null || forearm == null || hand == null ||
                bladeHead == null ||
                !CanInspect(holder, out Gear.MeleeWeaponFirstPerson? candidate) ||
                candidate != weapon)
            { Stop(); return; }

            session.Tick(Time.time, false, eligible: true);
            if (!session.Active) { Stop(); return; }
            Camera? camera = renderCamera;
            if (camera == null || rightSolver == null || !rightSolver.initiated)
            { Stop(); return; }

            // Solves the IK now, if its component is enabled, so the captured bones include its
            // result; the weights are then zeroed so further solver runs leave the posed bones
            // alone.
            if (holder.FPSArms != null && holder.FPSArms.m_rightHandIK != null &&
                holder.FPSArms.m_rightHandIK.enabled)
                rightSolver.Update();
            nativePositionWeight = rightSolver.IKPositionWeight;
            nativeRotationWeight = rightSolver.IKRotationWeight;
            weightsSaved = true;
            rightSolver.IKPositionWeight = 0f;
            rightSolver.IKRotationWeight = 0f;
            // Set before the captures so that RestorePose also puts back the weights if a later
            // step throws.
            poseApplied = true;

            rootPose.Capture(root);
            shoulderPose.Capture(shoulder);
            forearmPose.Capture(forearm);
            handPose.Capture(hand);
            foreach (FingerChain finger in fingers) finger.Capture();

            System.Numerics.Vector3 root0 = N(root.position);
            System.Numerics.Quaternion rootQuaternion0 = N(root.rotation);
            System.Numerics.Vector3 hand0 = N(hand.position);
            System.Numerics.Quaternion hand0Quaternion = N(hand.rotation);
            System.Numerics.Vector3 shoulder0 = N(shoulder.position);
            MotionSample sample = InspectMotion.Sample(session.Elapsed);
            // Falls back to the forearm-to-hand direction when no thumb bone pair was found.
            Vector3 thumbVector = thumbBase != null && thumbNext != null
                ? thumbNext.position - thumbBase.position
                : hand.position - forearm.position;
            if (float.IsNaN(gripRollDegrees))
            {
                // The grip roll is measured once, from the arm posed fully at
                // the second key pose, toward the camera position.
                ArmPose corrected = InspectMotion.PoseArm(shoulder0,
                    N(forearm.position), hand0, N(shoulder.rotation), N(forearm.rotation), hand0Quaternion,
                    N(BladeRotation), N(camera.transform.rotation), N(thumbVector), new MotionSample(0, 1), rollSign, faceSign);
                (System.Numerics.Vector3 handPreview, _) = InspectMotion.FollowHand(
                    N(root.TransformPoint(gripPivotLocal)), System.Numerics.Quaternion.Identity, hand0,
                    hand0Quaternion, corrected.HandPosition, corrected.HandRotation);
                // The blade's rotation after the hand turns from its native rotation to the
                // corrected one.
                System.Numerics.Quaternion grip = corrected.HandRotation *
                    System.Numerics.Quaternion.Inverse(hand0Quaternion) * N(BladeRotation);
                gripRollDegrees = InspectMotion.FaceRollAngle(
                    System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, grip),
                    System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitX * faceSign, grip),
                    N(camera.transform.position) - handPreview);
            }

            // The actual pose for this frame uses the current motion sample.
            ArmPose pose = InspectMotion.PoseArm(shoulder0,
                N(forearm.position), hand0, N(shoulder.rotation), N(forearm.rotation), hand0Quaternion,
                N(BladeRotation), N(camera.transform.rotation), N(thumbVector), sample, rollSign, faceSign);
            // Only the shoulder is moved; the forearm and hand are just rotated, and their
            // positions follow through the hierarchy.
            shoulder.SetPositionAndRotation(U(pose.ShoulderPosition), U(pose.ShoulderRotation));
            forearm.rotation = U(pose.ElbowRotation);
            hand.rotation = U(pose.HandRotation);

            (System.Numerics.Vector3 root1, System.Numerics.Quaternion rootQuaternion1) =
                InspectMotion.FollowHand(root0, rootQuaternion0, hand0, hand0Quaternion,
                    N(hand.position), N(hand.rotation));
            // Moves the weapon root by the same change the hand went through, keeping the native
            // hand-to-weapon relation.
            root.SetPositionAndRotation(U(root1), U(rootQuaternion1));
            Vector3 pivotWorld = root.TransformPoint(gripPivotLocal);
            Vector3 axisWorld = BladeForward;
            // The measured roll is scaled by the sample's weight; for example, 40 degrees with a
            // weight of 0.5 applies 20 degrees.
            float appliedGripRoll = gripRollDegrees * InspectMotion.GripRollWeight(sample);
            (System.Numerics.Vector3 root2, System.Numerics.Quaternion rootQuaternion2) =
                InspectMotion.RollInGrip(N(root.position), N(root.rotation),
                    N(pivotWorld), N(axisWorld), appliedGripRoll);
            root.SetPositionAndRotation(U(root2), U(rootQuaternion2));
            float fingerError = 0;
            // Keeps the largest error any finger reports, in metres; the key-pose log multiplies
            // it by 1000 to show millimetres.
            foreach (FingerChain finger in fingers)
            {
                fingerError = Math.Max(fingerError, finger.Apply(N(pivotWorld), N(axisWorld),
                    N(root.TransformDirection(gripSideLocal)), gripHalfWidth, gripRollDegrees, sample));
                finger.Seal();
            }
            // Sealed only after all posing, once the root, arm and fingers are in their final
            // place.
            rootPose.Seal();
            shoulderPose.Seal();
            forearmPose.Seal();
            handPose.Seal();
            // Logs once per binding; Bind resets poseLogged.
            if (!poseLogged)
            {
                poseLogged = true;
                log.LogInfo("Inspect arm pose applied in holder LateUpdate; camera=" + camera.name + "; " +
                    "bones=" + shoulder.name + "/" + forearm.name + "/" + hand.name + "; forearmRollSign=" + rollSign + "; " +
                    "pinchRoll=" + gripRollDegrees.ToString("F1") + "; fingers=" +
                    string.Join(",", fingers.ConvertAll(f => f.Name)) + ".");
            }
            // UprightA is checked first, so 3 wins when both are near 1; 0 is never stored, so
            // reaching 2, passing through 0 and reaching 2 again logs once.
            int landmark = sample.UprightA > 0.9999f ? 3 : sample.PoseB > 0.9999f ? 2 :
                0;
            if (landmark > 0 && landmark != lastLoggedPose)
            {
                lastLoggedPose = landmark;
                Vector3 localTip = camera.transform.InverseTransformDirection(BladeForward);
                // 1 means the signed blade face points straight back at the camera, and -1 means
                // it faces away.
                float facing = Vector3.Dot(BladeRight * faceSign, -camera.transform.forward);
                float view = Vector3.Dot(BladeRight * faceSign, (camera.transform.position - pivotWorld).normalized);
                float thumbAngle = thumbBase != null && thumbNext != null
                    ? Vector3.Angle(thumbNext.position - thumbBase.position, hand.position - forearm.position) : -1f;
                log.LogInfo("Inspect key pose " + landmark + "; A-face facing=" + facing.ToString("F3") +
                    "; tip=" + localTip + "; " +
                    "thumb=" + (thumbBase?.name ?? "unavailable") + "; thumb/forearm angle=" +
                    thumbAngle.ToString("F1") + "; " +
                    "shoulderShift=" + System.Numerics.Vector3.Distance(shoulder0, pose.ShoulderPosition).ToString("F3") + "m; " +
                    "viewFacing=" + view.ToString("F3") + "; gripRoll=" + appliedGripRoll.ToString("F1") + "; " +
                    "fingerTargetError=" + (fingerError * 1000).ToString("F1") + "mm.");
            }
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// The nested finally blocks make every restore run even if an earlier one throws, in this
    /// order: fingers, shoulder, forearm, hand, root. The outer finally still restores the weights.
    /// </summary>
    internal void RestorePose()
    {
        try
        {
            if (!poseApplied) return;
            // Cleared before restoring, so a throw inside cannot make a later call restore again.
            poseApplied = false;
            try { RestoreFingers(0); }
            finally
            {
                try { shoulderPose.Restore(); }
                finally
                {
                    try { forearmPose.Restore(); }
                    finally
                    {
                        try { handPose.Restore(); }
                        finally { rootPose.Restore(); }
                    }
                }
            }
        }
        finally
        {
            if (weightsSaved)
            {
                weightsSaved = false;
                // Only a weight still at the zero set for the pose is put back.
                if (rightSolver != null)
                {
                    if (rightSolver.IKPositionWeight == 0f)
                        rightSolver.IKPositionWeight = nativePositionWeight;
                    if (rightSolver.IKRotationWeight == 0f)
                        rightSolver.IKRotationWeight = nativeRotationWeight;
                }
            }
        }
    }

    // Each capture is independent; a throwing Restore must not skip the rest.
    private void RestoreFingers(int index)
    {
        // Recursion depth equals the number of bound finger chains, which is at most five.
        if (index >= fingers.Count) return;
        try { fingers[index].Restore(); } finally { RestoreFingers(index + 1); }
    }

    /// <summary>
    /// Stops the session first, logs cleanup errors as warnings instead of throwing, and always
    /// clears every bound reference.
    /// </summary>
    internal void Stop()
    {
        session.Stop();
        try { RestorePose(); }
        catch (Exception ex) { log?.LogWarning("Inspect pose cleanup: " + ex.Message); }
        finally
        {
            fingers.Clear();
            holder = null;
            weapon = null;
            root = shoulder = forearm = hand = bladeHead = thumbBase = thumbNext = null;
            renderCamera = null;
            rightSolver = null;
        }
    }

    /// <summary>
    /// If Stop itself throws, the session is still stopped and poseApplied is cleared so
    /// RestorePose will not retry; only the first error per binding is logged.
    /// </summary>
    private void Fail(Exception exception)
    {
        try { Stop(); }
        catch { session.Stop(); poseApplied = false; }
        if (errorReported) return;
        errorReported = true;
        log.LogError("Inspect stopped: " + exception);
    }

    /// <summary>
    /// Component-wise conversions between Unity and System.Numerics vectors and quaternions; no
    /// normalization is done.
    /// </summary>
    private static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
    private static System.Numerics.Quaternion N(Quaternion q) => new(q.x, q.y, q.z, q.w);
    private static Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static Quaternion U(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}

// The example host's game part: the scene that the game gives the plug-in (the local player, its item
// holder and camera, the first-person arms and the wielded gear), its frames and its events. The tests
// run the plug-in through it too.
using System;
using System.Collections.Generic;
using System.Linq;
using GameData;
using Gear;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public sealed class Game
{
    public const int FramesPerSecond = 60;
    private static readonly string[] Events = { "G", "Menu", "Charge", "Attack", "Unwield", "Cleanup", "Destroy" };
    private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
    private readonly List<(Transform Bone, Vector3 Position, Quaternion Rotation)> gamePose = new();
    private bool pressG;

    /// <summary>
    /// A local player in level, in first-person focus, standing, wielding the gear of that offline id:
    /// 15 and any id but 53 and 68 are revolvers, 53 a knife with a separate blade, 68 a knife whose
    /// blade is part of its handle mesh.
    /// </summary>
    public Game(uint gearId)
    {
        Time.time = 0;
        Time.frameCount = 0;
        Input.KeysDown.Clear();
        InputMapper.Held.Clear();
        InputMapper.Current = new InputMapper();
        InputMapper.PlayerHasFocus = true;
        FocusStateManager.CurrentState = eFocusState.FPS;
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        FirstPersonItemHolder.RelaxPoseEnabled = true;
        foreach (uint id in new uint[] { 15, 53, 68 }) PlayerOfflineGearDataBlock.AddBlock(id, GearJson(id));

        GameObject player = new("LocalPlayer");
        Agent = player.AddComponent<LocalPlayerAgent>();
        Holder = Node(player.transform, "FPItemHolder", default).gameObject.AddComponent<FirstPersonItemHolder>();
        Camera = Node(Holder.transform, "ItemLayerCamera", new Vector3(0, 1.6f, 0)).gameObject.AddComponent<Camera>();
        Camera.nearClipPlane = 0.02f;
        PlayerFPSBody arms = Node(Holder.transform, "FPSArms", default).gameObject.AddComponent<PlayerFPSBody>();
        Vector3 hand = new(0.16f, 1.42f, 0.4f);
        arms.m_rightHandIK = Arm(arms.transform, "R_", new Vector3(0.2f, 1.38f, -0.05f), new Vector3(0.26f, 1.18f, 0.18f), hand);
        arms.m_leftHandIK = Arm(arms.transform, "L_", new Vector3(-0.2f, 1.38f, -0.05f),
            new Vector3(-0.26f, 1.18f, 0.18f), new Vector3(-0.14f, 1.4f, 0.38f));
        Transform palm = arms.m_rightHandIK.solver.bone3.transform;
        Vector3 along = (hand - arms.m_rightHandIK.solver.bone2.transform.position).normalized;
        for (int finger = 0; finger < Fingers.Length; finger++)
        {
            Transform joint = palm;
            Vector3 at = hand + along * (finger == 0 ? 0.03f : 0.085f) +
                Vector3.right * (finger == 0 ? 0.035f : 0.03f - 0.02f * (finger - 1));
            Vector3 step = finger == 0 ? (along + Vector3.right).normalized : along;
            for (int j = 1; j <= 4; j++)
            {
                joint = Node(joint, "R_" + Fingers[finger] + j, at);
                at += (step - Vector3.up * 0.3f * j).normalized * (0.035f - 0.005f * j);
            }
        }
        Item = gearId is 53 or 68 ? Knife(gearId, hand) : Revolver(gearId, hand);

        Holder.m_owner = Agent;
        Holder.m_isSetup = true;
        Holder.m_ItemLayerCamera = Camera;
        Holder.m_currentState = FPItemStateName.Idle;
        Holder.FPSArms = arms;
        Holder.WieldedItem = Item;
        Agent.IsLocallyOwned = Agent.Alive = Agent.IsEnabled = true;
        Agent.Locomotion = player.AddComponent<PlayerLocomotion>();
        Agent.FPItemHolder = Holder;
        PlayerManager.LocalAgent = Agent;
        foreach (Transform bone in player.transform.GetComponentsInChildren<Transform>())
            gamePose.Add((bone, bone.localPosition, bone.localRotation));
    }

    public LocalPlayerAgent Agent { get; }

    public FirstPersonItemHolder Holder { get; }

    public Camera Camera { get; }

    public ItemEquippable Item { get; }

    public static bool IsEvent(string name) => Events.Contains(name) || Enum.TryParse(name, out InputAction _);

    /// <summary>
    /// G presses G on the next frame; an InputAction name holds it from now on; the others are what
    /// the game does on a menu, a charge, an attack, an unwield, a level cleanup and the holder's end.
    /// </summary>
    public void Apply(string name)
    {
        MeleeWeaponFirstPerson melee = Item.TryCast<MeleeWeaponFirstPerson>();
        switch (name)
        {
            case "G": pressG = true; break;
            case "Menu":
                FocusStateManager.CurrentState = eFocusState.MainMenu;
                InputMapper.Current.OnFocusStateChanged(eFocusState.MainMenu);
                break;
            case "Charge": melee?.ChangeState(eMeleeWeaponState.Charge); break;
            case "Attack": melee?.DoTriggerAttack(); break;
            case "Unwield": melee?.OnUnWield(); break;
            case "Cleanup": Agent.LevelCleanup(); break;
            case "Destroy": Object.Destroy(Holder); break;
            default: InputMapper.Held.Add(Enum.Parse<InputAction>(name)); break;
        }
    }

    /// <summary>
    /// One frame: time goes on, then the holder updates and late-updates while it lives.
    /// </summary>
    public void Frame()
    {
        Time.time = ++Time.frameCount / (float)FramesPerSecond;
        if (pressG) Input.KeysDown.Add(KeyCode.G);
        pressG = false;
        if (Holder)
        {
            Holder.Update();
            Holder.LateUpdate();
        }
        Input.KeysDown.Clear();
    }

    public void Run(float seconds)
    {
        for (int frame = 0; frame < seconds * FramesPerSecond; frame++) Frame();
    }

    /// <summary>
    /// The bones and items that are not at the pose the game gave them.
    /// </summary>
    public string[] Moved() => gamePose.Where(pose => !pose.Bone.localPosition.Equals(pose.Position) ||
        !pose.Bone.localRotation.Equals(pose.Rotation)).Select(pose => pose.Bone.name).ToArray();

    private static string GearJson(uint id) => $"{{\"Name\":\"Offline gear {id}\",\"Ver\":1}}";

    // The gear of that offline id, carrying its offline instance id.
    private static GearIDRange OfflineGear(uint id) =>
        new(GearJson(id)) { PlayfabItemInstanceId = "OfflineGear_ID_" + id };

    public static Transform Node(Transform parent, string name, Vector3 position)
    {
        Transform node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.position = position;
        return node;
    }

    private static LimbIK Arm(Transform arms, string side, Vector3 shoulder, Vector3 elbow, Vector3 hand)
    {
        LimbIK limb = Node(arms, side + "ArmIK", shoulder).gameObject.AddComponent<LimbIK>();
        limb.solver.bone1.transform = Node(arms, side + "UpperArm", shoulder);
        limb.solver.bone2.transform = Node(limb.solver.bone1.transform, side + "Forearm", elbow);
        limb.solver.bone3.transform = Node(limb.solver.bone2.transform, side + "Hand", hand);
        limb.solver.initiated = true;
        return limb;
    }

    private BulletWeapon Revolver(uint id, Vector3 hand)
    {
        BulletWeapon weapon = Node(Holder.transform, "Revolver", hand).gameObject.AddComponent<BulletWeapon>();
        Part(weapon.transform, "Body", hand + new Vector3(0, 0.04f, 0.06f), new Vector3(0.035f, 0.06f, 0.26f));
        Part(weapon.transform, "Grip", hand + new Vector3(0, -0.03f, -0.01f), new Vector3(0.03f, 0.1f, 0.04f));
        Part(weapon.transform, "Stock_Revolver_Hammer_1", hand + new Vector3(0, 0.07f, -0.07f),
            new Vector3(0.008f, 0.02f, 0.015f));
        weapon.MuzzleAlign = Node(weapon.transform, "MuzzleAlign", hand + new Vector3(0, 0.055f, 0.19f));
        weapon.IsFirstPerson = weapon.IsEnabled = weapon.m_isWielded = true;
        weapon.GearIDRange = OfflineGear(id);
        return weapon;
    }

    private MeleeWeaponFirstPerson Knife(uint id, Vector3 hand)
    {
        MeleeWeaponFirstPerson knife = Node(Holder.transform, "Knife", hand).gameObject.AddComponent<MeleeWeaponFirstPerson>();
        knife.RightHandGripTrans = Node(knife.transform, "RightHandGrip", hand);
        Transform handle = Part(knife.transform, "Handle", hand, new Vector3(0.024f, 0.03f, 0.11f));
        Transform blade = null;
        if (id == 53)
            blade = Part(knife.transform, "Blade", hand + new Vector3(0, 0, 0.13f), new Vector3(0.004f, 0.03f, 0.16f));
        else
        {
            // The knife's own axis is its mesh's y and its width the mesh's z: turned so that they
            // point forward and sideways.
            handle.GetComponent<MeshFilter>().sharedMesh.vertices = Box(default, new Vector3(0.03f, 0.1f, 0.026f))
                .Concat(Box(new Vector3(0, 0.12f, 0), new Vector3(0.028f, 0.14f, 0.004f))).ToArray();
            handle.localRotation = Quaternion.AngleAxis(120, new Vector3(1, 1, 1));
        }
        knife.GearPartHolder = new GearPartHolder { MeleeHandlePart = handle.gameObject, MeleeHeadPart = blade?.gameObject };
        knife.IsFirstPerson = knife.IsEnabled = knife.m_isWielded = true;
        knife.GearIDRange = OfflineGear(id);
        return knife;
    }

    // A visible part whose mesh is a box of that size around its origin, named as the part.
    private static Transform Part(Transform item, string name, Vector3 position, Vector3 size)
    {
        Transform part = Node(item, name, position);
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = Box(default, size) };
        part.gameObject.AddComponent<Renderer>();
        return part;
    }

    private static Vector3[] Box(Vector3 center, Vector3 size) => Enumerable.Range(0, 8).Select(i => center +
        Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))).ToArray();
}

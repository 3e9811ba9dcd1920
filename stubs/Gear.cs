// Stand-in for the game's gear classes (namespaces Gear and GameData): plain values that the example
// host sets, the offline gear blocks, and a checksum computed from the gear's JSON.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
        public Transform MuzzleAlign;
        public bool IsFirstPerson;
        public bool IsEnabled;
        public bool m_isWielded;
        public bool IsReloading;
        public bool FireButton;
        public bool AimButtonHeld;
        public GearIDRange GearIDRange;
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public bool IsFirstPerson;
        public bool IsEnabled;
        public bool m_isWielded;
        public eMeleeWeaponState CurrentStateName;
        public GearIDRange GearIDRange;
        public GearPartHolder GearPartHolder;
        public Transform RightHandGripTrans;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(eMeleeWeaponState state) => CurrentStateName = state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoTriggerAttack() => CurrentStateName = eMeleeWeaponState.Attack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnWield() => m_isWielded = false;
    }

    public enum eMeleeWeaponState
    {
        Idle,
        Charge,
        Attack,
    }

    public sealed class GearPartHolder
    {
        public GameObject MeleeHandlePart;
        public GameObject MeleeHeadPart;
    }

    public sealed class GearIDRange(string gearJSON)
    {
        public string PlayfabItemInstanceId;

        /// <summary>
        /// FNV-1a over the gear's JSON, so equal gear gives equal checksums.
        /// </summary>
        public uint GetChecksum()
        {
            uint hash = 2166136261;
            foreach (char c in gearJSON) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

namespace GameData
{
    public sealed class PlayerOfflineGearDataBlock
    {
        private static readonly Dictionary<uint, PlayerOfflineGearDataBlock> blocks = new();

        public string GearJSON;

        public static void AddBlock(uint persistentID, string gearJSON) =>
            blocks[persistentID] = new PlayerOfflineGearDataBlock { GearJSON = gearJSON };

        /// <summary>
        /// Null when no block has that id.
        /// </summary>
        public static PlayerOfflineGearDataBlock GetBlock(uint persistentID) => blocks.GetValueOrDefault(persistentID);
    }
}

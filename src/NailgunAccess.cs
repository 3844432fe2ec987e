/*
 * Keeps per-gun magnet state and cached accessors for private Nailgun fields, plus the gate that
 * decides whether the magnet changes apply. Each Nailgun gets its own MagnetState on demand
 * through a ConditionalWeakTable, and that entry goes away when the gun is collected.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Overshoot
{
    internal class MagnetState
    {
        public float Cooldown;
        /// <summary>
        /// Starting at -100 makes the first shot's gap far wider than the default burst window, so
        /// the first shot starts with BurstCount 0.
        /// </summary>
        public float LastShotTime = -100f;
        public int BurstCount;
        public bool Modified;
        public float OrigPitch = 1f;
        public float OrigVolume = 1f;
    }

    internal static class NailgunAccess
    {
        public static readonly ConditionalWeakTable<Nailgun, MagnetState> States =
            new ConditionalWeakTable<Nailgun, MagnetState>();

        public static readonly AccessTools.FieldRef<Nailgun, bool> CanShoot =
            AccessTools.FieldRefAccess<Nailgun, bool>("canShoot");
        public static readonly AccessTools.FieldRef<Nailgun, GunControl> Gc =
            AccessTools.FieldRefAccess<Nailgun, GunControl>("gc");
        public static readonly AccessTools.FieldRef<Nailgun, WeaponCharges> Wc =
            AccessTools.FieldRefAccess<Nailgun, WeaponCharges>("wc");
        public static readonly AccessTools.FieldRef<Nailgun, WeaponIdentifier> Wid =
            AccessTools.FieldRefAccess<Nailgun, WeaponIdentifier>("wid");

        public static bool Applies(Nailgun ng)
        {
            // All three conditions must hold: the global switch, AffectMagnet, and the blue
            // variation 1.
            return Plugin.Enabled.Value && NailgunConfig.AffectMagnet.Value && ng.variation == 1;
        }
    }
}

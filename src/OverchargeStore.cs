/*
 * Keeps per-revolver overcharge state, plus the checks and private-field accessors that the
 * overcharge patches share.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    /// <summary>
    /// Over is the charge past full, and HeldTime drives its acceleration. FadeApplied tracks
    /// whether renderer overrides are set, and SpinSpeed and ExtraAngle drive the Sharpshooter
    /// twirl.
    /// </summary>
    internal class OverState
    {
        public float Over;
        public float HeldTime;
        public bool FadeApplied;
        public float SpinSpeed;
        public float ExtraAngle;
    }

    internal static class Overcharge
    {
        private static readonly ConditionalWeakTable<Revolver, OverState> States =
            new ConditionalWeakTable<Revolver, OverState>();

        public static OverState Get(Revolver r)
        {
            // Creates a zeroed state the first time a revolver is seen. Entries go away with the
            // revolver.
            return States.GetOrCreateValue(r);
        }

        public static bool Applies(Revolver r)
        {
            if (!Plugin.Enabled.Value) return false;
            // Only variations 0 and 2 can be affected, each behind its own toggle. Any other
            // variation returns false.
            if (r.gunVariation == 0) return Plugin.AffectPiercer.Value;
            if (r.gunVariation == 2) return Plugin.AffectSharpshooter.Value;
            return false;
        }

        public static readonly AccessTools.FieldRef<Revolver, bool> ChargingPierce =
            AccessTools.FieldRefAccess<Revolver, bool>("chargingPierce");

        public static readonly AccessTools.FieldRef<Revolver, bool> ShootReady =
            AccessTools.FieldRefAccess<Revolver, bool>("shootReady");

        public static readonly AccessTools.FieldRef<Revolver, bool> GunReady =
            AccessTools.FieldRefAccess<Revolver, bool>("gunReady");

        public static readonly AccessTools.FieldRef<Revolver, AudioSource> Ceaud =
            AccessTools.FieldRefAccess<Revolver, AudioSource>("ceaud");

        public static readonly AccessTools.FieldRef<Revolver, Light> Celight =
            AccessTools.FieldRefAccess<Revolver, Light>("celight");
    }
}

/*
 * Turns a max-heat alt fire of the red sawblade launcher into a timed burst. The prefix stores, in
 * a per-gun SawBurstState, whether heat was full before SuperSaw ran. The postfix consumes that
 * flag and starts a coroutine on the gun that spawns the remaining saws one delay apart.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    internal class SawBurstState
    {
        /// <summary>
        /// Set in the prefix and cleared in the postfix, so a later SuperSaw call cannot reuse a
        /// stale arm.
        /// </summary>
        public bool Armed;
    }

    // The heat is read before SuperSaw runs; at max heat the burst follows the game's own saw.
    [HarmonyPatch(typeof(Nailgun), "SuperSaw")]
    internal static class Nailgun_SuperSaw_Patch
    {
        private static readonly ConditionalWeakTable<Nailgun, SawBurstState> States =
            new ConditionalWeakTable<Nailgun, SawBurstState>();

        private static void Prefix(Nailgun __instance)
        {
            if (!OverheatAccess.SawApplies(__instance)) return;
            // The 0.999 threshold also accepts heat a hair below 1.
            States.GetOrCreateValue(__instance).Armed = OverheatAccess.HeatUp(__instance) >= 0.999f;
        }

        private static void Postfix(Nailgun __instance)
        {
            if (!OverheatAccess.SawApplies(__instance)) return;
            var st = States.GetOrCreateValue(__instance);
            if (!st.Armed) return;
            st.Armed = false;

            int extra = NailgunConfig.SawBurstCount.Value - 1;
            // Unity cannot start a coroutine on an inactive behaviour, so an inactive gun skips
            // the burst.
            if (extra > 0 && __instance.isActiveAndEnabled)
                __instance.StartCoroutine(Burst(__instance, extra));
        }

        private static IEnumerator Burst(Nailgun ng, int extra)
        {
            for (int i = 1; i <= extra; i++)
            {
                // The delay is read again before every saw, so a change takes effect mid-burst.
                yield return new WaitForSeconds(Mathf.Max(0.01f, NailgunConfig.SawBurstDelay.Value));
                // Unity's overloaded equality makes a destroyed gun compare equal to null, which
                // ends the burst.
                if (ng == null) yield break;

                // Zero spread sends each saw straight ahead, or at the auto-aim target.
                var saw = OverheatAccess.SpawnNail(ng, 0f, out var nail);
                // A failed spawn still uses up its slot, so the burst never goes past extra saws.
                if (saw == null) continue;

                if (nail != null)
                {
                    // multiHitAmount first, then the ricochet check
                    nail.multiHitAmount = 3;
                    nail.ForceCheckSawbladeRicochet();
                }
                if (ng.muzzleFlash2 != null && ng.shootPoints != null && ng.shootPoints.Length != 0)
                {
                    var sp = ng.shootPoints[0].transform;
                    var flash = Object.Instantiate(ng.muzzleFlash2, sp.position, sp.rotation);
                    // Each shot riser: slightly higher pitch on every launch
                    var src = flash.GetComponent<AudioSource>();
                    // The pitch rises by i × step, so with 0.08 the third extra saw gains 0.24;
                    // the total is capped at 2.5.
                    if (src != null) src.pitch = Mathf.Min(2.5f, src.pitch + i * NailgunConfig.SawBurstPitchPerSaw.Value);
                }
                var cc = OverheatAccess.Cc(ng);
                if (cc != null) cc.CameraShake(0.5f);
            }
        }
    }
}

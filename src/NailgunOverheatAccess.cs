/*
 * Supplies cached accessors for private fields of the red (variation 0) nailgun, two gates and a
 * nail-spawning helper. Both the multi-nail Shoot postfix and the saw burst coroutine use that
 * helper. NailsApply requires a non-alt gun and SawApplies requires altVersion, so at most one of
 * the two features acts on a given gun. While burnOut is set, the Shoot postfix calls SpawnNail
 * once for each extra nail and then adds a higher-pitched muzzle flash.
 */
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    internal static class OverheatAccess
    {
        /// <summary>
        /// The Shoot postfix uses this flag to tell whether the gun is overheated.
        /// </summary>
        public static readonly AccessTools.FieldRef<Nailgun, bool> BurnOut =
            AccessTools.FieldRefAccess<Nailgun, bool>("burnOut");
        /// <summary>
        /// The SuperSaw prefix compares this against 0.999 to decide whether to arm a burst.
        /// </summary>
        public static readonly AccessTools.FieldRef<Nailgun, float> HeatUp =
            AccessTools.FieldRefAccess<Nailgun, float>("heatUp");
        public static readonly AccessTools.FieldRef<Nailgun, float> CurrentSpread =
            AccessTools.FieldRefAccess<Nailgun, float>("currentSpread");
        public static readonly AccessTools.FieldRef<Nailgun, CameraController> Cc =
            AccessTools.FieldRefAccess<Nailgun, CameraController>("cc");
        public static readonly AccessTools.FieldRef<Nailgun, CameraFrustumTargeter> Targeter =
            AccessTools.FieldRefAccess<Nailgun, CameraFrustumTargeter>("targeter");
        /// <summary>
        /// Indexed by variation to label each spawned nail's weaponType.
        /// </summary>
        public static readonly AccessTools.FieldRef<Nailgun, string[]> VariationTypes =
            AccessTools.FieldRefAccess<Nailgun, string[]>("projectileVariationTypes");

        public static bool NailsApply(Nailgun ng)
        {
            return Plugin.Enabled.Value && NailgunConfig.AffectOverheatNails.Value
                && ng.variation == 0 && !ng.altVersion;
        }

        public static bool SawApplies(Nailgun ng)
        {
            return Plugin.Enabled.Value && NailgunConfig.AffectOverheatSaw.Value
                && ng.variation == 0 && ng.altVersion;
        }

        // Spawns one heated nail, parametrized on the spread the shot would have used
        public static GameObject SpawnNail(Nailgun ng, float spread, out Nail nail)
        {
            // Set first so the out value is defined on the early return; callers then get a null
            // object and a null nail.
            nail = null;
            var cc = Cc(ng);
            if (cc == null || ng.heatedNail == null) return null;

            Vector3 position = cc.transform.position;
            Vector3 forward = cc.transform.forward;
            // Spawns one unit ahead of the camera, but if environment lies within that unit it
            // falls back to the camera position itself.
            Vector3 spawnPos = position + forward;
            if (Physics.Raycast(position, forward, 1f, LayerMaskDefaults.Get(LMD.Environment)))
                spawnPos = position;

            // Rotation comes from the gun's transform; auto-aim or spread may change it below.
            var nailObject = Object.Instantiate(ng.heatedNail, spawnPos, ng.transform.rotation);
            var targeter = Targeter(ng);
            if (targeter != null && targeter.CurrentTarget && targeter.IsAutoAimed)
            {
                // Auto-aim overrides the earlier spawn point with one unit from the camera toward
                // the target, then faces the target.
                nailObject.transform.position = position + (targeter.CurrentTargetAimPosition - position).normalized * 1f;
                nailObject.transform.LookAt(targeter.CurrentTargetAimPosition);
            }
            // Each axis turns by up to a third of the spread, so a spread of 9 gives x, y and z
            // random turns in [-3, 3] degrees.
            if (spread > 0f)
            {
                nailObject.transform.Rotate(
                    Random.Range(-spread / 3f, spread / 3f),
                    Random.Range(-spread / 3f, spread / 3f),
                    Random.Range(-spread / 3f, spread / 3f));
            }
            // Velocity is set only after aiming and spread, so the nail flies at 200 along its
            // final facing.
            if (nailObject.TryGetComponent<Rigidbody>(out var rb))
                rb.velocity = nailObject.transform.forward * 200f;

            if (nailObject.TryGetComponent<Nail>(out nail))
            {
                var gc = NailgunAccess.Gc(ng);
                // Without a GunControl the nail gets no source weapon.
                nail.sourceWeapon = gc != null ? gc.currentWeapon : null;
                var types = VariationTypes(ng);
                // The bounds check skips labelling when the array is shorter than the variation
                // index.
                if (types != null && ng.variation < types.Length) nail.weaponType = types[ng.variation];
            }
            return nailObject;
        }
    }

    // While burnOut is set, each shot spawns extra nails.
    [HarmonyPatch(typeof(Nailgun), "Shoot")]
    internal static class Nailgun_Shoot_Patch
    {
        /// <summary>
        /// As a postfix, this runs after vanilla has fired its own nail, so only the extras are
        /// added here.
        /// </summary>
        private static void Postfix(Nailgun __instance)
        {
            if (!OverheatAccess.NailsApply(__instance)) return;
            if (!OverheatAccess.BurnOut(__instance)) return;

            // NailMultiplier 5 gives 4 extra nails.
            int extra = NailgunConfig.NailMultiplier.Value - 1;
            if (extra <= 0) return;

            // Uses currentSpread as it stands after the vanilla body has run.
            float spread = OverheatAccess.CurrentSpread(__instance);
            for (int i = 0; i < extra; i++)
                OverheatAccess.SpawnNail(__instance, spread, out _);

            // The add-on blast: a second muzzle flash at a raised pitch, quieter — the
            // muzzleFlash2 prefab carries its own sound.
            float addVolume = NailgunConfig.NailExtraSoundVolume.Value;
            // shootPoints[0] is read below, so an empty array skips the flash.
            if (addVolume > 0f && __instance.muzzleFlash2 != null && __instance.shootPoints != null && __instance.shootPoints.Length != 0)
            {
                var sp = __instance.shootPoints[0].transform;
                var flash = Object.Instantiate(__instance.muzzleFlash2, sp.position, sp.rotation);
                var src = flash.GetComponent<AudioSource>();
                if (src != null)
                {
                    // The config value is clamped to 1 and the pitch is fixed at 1.2, whatever the
                    // prefab set.
                    src.volume = Mathf.Min(1f, addVolume);
                    src.pitch = 1.2f;
                }
            }
        }
    }
}

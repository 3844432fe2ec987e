/*
 * Applies stored overcharge when a Piercer or Sharpshooter fires its supercharged shot, and spins
 * the Sharpshooter's twirl bone by how much overcharge is held.
 */
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    [HarmonyPatch(typeof(Revolver), "Shoot")]
    internal static class Revolver_Shoot_Patch
    {
        // Type 2 is the supercharged shot.
        static void Prefix(Revolver __instance, int shotType, out float __state)
        {
            // Overcharge is captured before the original Shoot runs and passed to the postfix
            // through __state. It stays 0 for other shots and for unaffected guns.
            __state = 0f;
            if (shotType != 2 || !Overcharge.Applies(__instance)) return;
            __state = Overcharge.Get(__instance).Over;
        }

        static void Postfix(Revolver __instance, int shotType, float __state)
        {
            if (shotType != 2 || !Overcharge.Applies(__instance)) return;

            OverState s = Overcharge.Get(__instance);

            // Charge is fully consumed by the shot.
            s.Over = 0f;
            s.HeldTime = 0f;
            GameObject proto = __instance.revolverBeamSuper;
            if (proto == null) return;
            RevolverBeam protoBeam = proto.GetComponent<RevolverBeam>();
            // The prefab's damage is stored as this variation's base for the debris limit. Buffs
            // only touch spawned clones, so this value stays unmodified.
            if (protoBeam != null) DebrisLimit.BaseDamage[__instance.gunVariation] = protoBeam.damage;

            if (__state <= 0f) return;

            // Buff the beams spawned from the super shot prefab, each only once.
            string name = proto.name + "(Clone)";
            // Spawned beams are matched by Unity's clone name. The processed mark keeps a beam
            // that is still alive from being buffed again on a later shot.
            foreach (var beam in Object.FindObjectsOfType<RevolverBeam>())
            {
                if (beam.gameObject.name != name) continue;
                if (BeamTracker.IsProcessed(beam)) continue;
                BeamTracker.MarkProcessed(beam);

                BeamBuff.Apply(beam, __instance, __state);
            }
        }
    }

    [HarmonyPatch(typeof(Revolver), "LateUpdate")]
    internal static class Revolver_LateUpdate_Patch
    {
        // Spin the Sharpshooter's twirl bone faster the more overcharge is held,
        // on top of its animated rotation.
        static void Postfix(Revolver __instance)
        {
            if (__instance.gunVariation != 2 || !Overcharge.Applies(__instance)) return;

            OverState s = Overcharge.Get(__instance);
            bool charging = Overcharge.ChargingPierce(__instance);
            float dt = Time.deltaTime;

            if (charging && s.Over > 0f)
            {
                // Speed tracks overcharge directly: 200 overcharge at the default 1500 gives
                // 3000°/s.
                s.SpinSpeed = s.Over / 100f * Plugin.SpinPerHundred.Value;
            }
            else
            {
                // Otherwise speed decays by e^(-4) per second, about 1.8% left after one second,
                // and the check below snaps it to zero under 1°/s.
                s.SpinSpeed *= Mathf.Exp(-4f * dt);
            }

            if (s.SpinSpeed < 1f)
            {
                s.SpinSpeed = 0f;
                s.ExtraAngle = 0f;
                return;
            }

            // Not twirling and not charging: leave the bone alone.
            if (!charging && !__instance.twirlRecovery) { s.ExtraAngle = 0f; return; }
            if (__instance.twirlBone == null) { s.ExtraAngle = 0f; return; }

            s.ExtraAngle = Mathf.Repeat(s.ExtraAngle + s.SpinSpeed * dt, 360f);
            Vector3 axis = __instance.altVersion ? Vector3.left : Vector3.forward;
            // Done in LateUpdate, so it adds an extra rotation on top of the animated pose.
            // altVersion turns the bone about a different local axis.
            __instance.twirlBone.localRotation *= Quaternion.AngleAxis(s.ExtraAngle, axis);

            // Raise the crackle pitch with the overcharge.
            AudioSource ceaud = Overcharge.Ceaud(__instance);
            if (ceaud != null)
            {
                ceaud.pitch = Mathf.Min(3f, ceaud.pitch + s.Over / 100f * 0.15f);
            }
        }
    }
}

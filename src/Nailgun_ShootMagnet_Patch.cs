using System;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    [HarmonyPatch(typeof(Nailgun), "ShootMagnet")]
    internal static class Nailgun_ShootMagnet_Patch
    {
        // Prefix touches nothing outside our audio source.
        private static void Prefix(Nailgun __instance)
        {
            if (!NailgunAccess.Applies(__instance)) return;

            var st = NailgunAccess.States.GetOrCreateValue(__instance);
            // At the default 0.05s interval the window is 0.25s. A longer gap resets BurstCount to
            // 0, so that shot plays at the original pitch and volume.
            float gap = Time.time - st.LastShotTime;
            // A gap longer than a few intervals means a fresh click, not a held stream
            st.BurstCount = gap <= Mathf.Max(0.25f, NailgunConfig.MagnetInterval.Value * 3f)
                ? st.BurstCount + 1 : 0;
            st.LastShotTime = Time.time;

            var src = __instance.magnetShotSound;
            if (src == null) return;
            // Captured on every shot, so the Finalizer restores exactly what the source had just
            // before this call.
            st.OrigPitch = src.pitch;
            st.OrigVolume = src.volume;
            // Set only once the source is known to exist. Otherwise Modified stays false and the
            // Finalizer restores nothing.
            st.Modified = true;
            src.pitch = Mathf.Min(2f, st.OrigPitch + st.BurstCount * NailgunConfig.BurstPitchPerShot.Value);
            if (st.BurstCount > 0) src.volume = st.OrigVolume * NailgunConfig.BurstVolumeScale.Value;
        }

        // Always restore after the vanilla body returns, throw included — the pitch/volume of the
        // shared AudioSource must never stay modified.
        private static Exception Finalizer(Nailgun __instance, Exception __exception)
        {
            if (NailgunAccess.States.TryGetValue(__instance, out var st) && st.Modified)
            {
                var src = __instance.magnetShotSound;
                if (src != null)
                {
                    src.pitch = st.OrigPitch;
                    src.volume = st.OrigVolume;
                }
                st.Modified = false;
            }
            // Returning __exception rethrows it unchanged; this Finalizer only restores the audio.
            return __exception;
        }
    }
}

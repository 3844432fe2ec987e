using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    [HarmonyPatch(typeof(Nailgun), "Update")]
    internal static class Nailgun_Update_Patch
    {
        // Infinite magnets: keep naiMagnetCharge full at the top of Update.
        private static void Prefix(Nailgun __instance)
        {
            if (!NailgunAccess.Applies(__instance) || !NailgunConfig.InfiniteMagnets.Value) return;

            var wc = NailgunAccess.Wc(__instance);
            // Refilled before the vanilla Update body reads it, so every magnet shot finds it
            // full.
            if (wc != null) wc.naiMagnetCharge = 3f;
        }

        // Gameplay gates before an automatic shot. No canAltShoot check, so holding the
        // button keeps firing.
        private static void Postfix(Nailgun __instance)
        {
            if (!NailgunAccess.Applies(__instance)) return;

            var st = NailgunAccess.States.GetOrCreateValue(__instance);
            // Keeps counting down while idle, so after a pause a held button can fire on the very
            // next frame.
            st.Cooldown -= Time.deltaTime;

            var input = MonoSingleton<InputManager>.Instance;
            if (input == null) return;

            // On the press frame only the cadence is reset; the automatic path doesn't also fire
            // that frame.
            if (input.InputSource.Fire2.WasPerformedThisFrame)
            {
                // First shot: vanilla fires immediately, restart autofire's cadence
                st.Cooldown = NailgunConfig.MagnetInterval.Value;
                return;
            }

            if (!NailgunConfig.AutoFire.Value) return;
            // The button held with the cooldown at or below zero is the only way into an automatic
            // shot.
            if (!input.InputSource.Fire2.IsPressed || st.Cooldown > 0f) return;

            if (!NailgunAccess.CanShoot(__instance)) return;
            if (input.PerformingCheatMenuCombo()) return;
            var gc = NailgunAccess.Gc(__instance);
            if (gc == null || !gc.activated) return;
            if (GameStateManager.Instance.PlayerInputLocked) return;
            // != 0, not > 0, so a negative wid.delay also blocks the shot
            var wid = NailgunAccess.Wid(__instance);
            if (wid != null && wid.delay != 0f) return;

            // Set before ShootMagnet, so a shot that throws still waits a full interval before the
            // next attempt.
            st.Cooldown = NailgunConfig.MagnetInterval.Value;
            __instance.ShootMagnet();
        }
    }
}

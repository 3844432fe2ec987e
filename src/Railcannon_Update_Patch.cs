using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    /// <summary>
    /// Seconds the current zoom has been held for one railcannon. It is reset to 0 whenever zooming
    /// stops.
    /// </summary>
    internal class RailZoomState
    {
        public float Held;
    }

    [HarmonyPatch(typeof(Railcannon), "Update")]
    internal static class Railcannon_Update_Patch
    {
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a destroyed railcannon's state is
        /// collected with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Railcannon, RailZoomState> States =
            new ConditionalWeakTable<Railcannon, RailZoomState>();

        // Fields read on every zoom frame, cached
        private static readonly AccessTools.FieldRef<Railcannon, bool> Zooming =
            AccessTools.FieldRefAccess<Railcannon, bool>("zooming");
        private static readonly AccessTools.FieldRef<Railcannon, CameraController> Cc =
            AccessTools.FieldRefAccess<Railcannon, CameraController>("cc");

        // Runs after the vanilla Update has set cc.Zoom, so this refinement is what survives
        // the frame. Uses the scaled Time.deltaTime, so slow motion slows the zoom too.
        private static void Postfix(Railcannon __instance)
        {
            var st = States.GetOrCreateValue(__instance);
            if (!Plugin.Enabled.Value || !RailcannonConfig.AffectRailcannon.Value || !Zooming(__instance))
            {
                // Vanilla released the zoom (or we were disabled mid-hold): start fresh next time.
                st.Held = 0f;
                return;
            }
            var cc = Cc(__instance);
            if (cc == null) return;
            st.Held += Time.deltaTime;
            // Starts at half the default FOV and decays from there. With defaultFov 90, rate 3 and
            // 0.5s held: 45 * e^-1.5 ≈ 10.0 degrees.
            float zoomed = cc.defaultFov * 0.5f * Mathf.Exp(-RailcannonConfig.ZoomRate.Value * st.Held);
            // The 0.01 floor applies even when MinFov is set lower or negative.
            cc.Zoom(Mathf.Max(0.01f, RailcannonConfig.MinFov.Value, zoomed));
        }

        // Disabling the weapon clears the timer as well.
        [HarmonyPatch(typeof(Railcannon), "OnDisable")]
        internal static class OnDisable_Patch
        {
            private static void Postfix(Railcannon __instance)
            {
                // TryGetValue rather than GetOrCreateValue, so disabling a railcannon that never
                // zoomed allocates no state.
                if (States.TryGetValue(__instance, out var st)) st.Held = 0f;
            }
        }
    }
}

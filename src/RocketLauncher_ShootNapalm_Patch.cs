/*
 * Runs after each napalm shot from the rocket launcher and, once the oil state has built up a
 * ramp, fires extra copies of the napalm projectile from the camera. The ramp value sets both how
 * many copies there are and how widely they scatter. The optional infinite-oil setting refills
 * fuel first, even when no extras follow.
 */
using HarmonyLib;
using UnityEngine;

namespace Overshoot;

[HarmonyPatch(typeof(RocketLauncher), "ShootNapalm")]
internal static class RocketLauncher_ShootNapalm_Patch
{
    private static void Postfix(RocketLauncher __instance)
    {
        if (!OilAccess.Applies(__instance)) return;

        if (RocketLauncherConfig.InfiniteOil.Value)
        {
            var charges = MonoSingleton<WeaponCharges>.Instance;
            if (charges != null) charges.rocketNapalmFuel = 1f;
        }

        var oil = OilAccess.States.GetOrCreateValue(__instance);
        // Extra shells grow linearly with the ramp: ramp 2.5 at 2 per ramp gives floor(5) = 5. A
        // positive max then caps them at max - 1, so max 4 leaves 3; a max of 0 or less leaves
        // them unbounded.
        int extra = Mathf.FloorToInt(oil.Ramp * RocketLauncherConfig.OilExtraPerRamp.Value);
        int max = RocketLauncherConfig.OilMaxPerShot.Value;
        if (max > 0) extra = Mathf.Min(extra, max - 1);
        if (extra <= 0) return;

        Rigidbody? proj = OilAccess.NapalmProjectile(__instance);
        CameraController cam = MonoSingleton<CameraController>.Instance;
        if (proj == null || cam == null) return;

        Vector3 eye = cam.transform.position;
        Vector3 dir = cam.transform.forward;
        Vector3 origin = eye + dir;
        // If environment geometry lies within one unit ahead, shells spawn at the eye so they
        // don't start inside a wall.
        if (Physics.Raycast(eye, dir, 1f, LayerMaskDefaults.Get(LMD.Environment))) origin = eye;
        CameraFrustumTargeter? targeter = MonoSingleton<CameraFrustumTargeter>.Instance;
        // Spread starts at 0 for ramp 0 and eases toward OilMaxSpread as the ramp grows, rising
        // fastest at first.
        float spread = RocketLauncherConfig.OilMaxSpread.Value * (1f - Mathf.Exp(-oil.Ramp * RocketLauncherConfig.OilSpreadRiseRate.Value));

        for (int i = 0; i < extra; i++)
        {
            Rigidbody shell = UnityEngine.Object.Instantiate(proj, origin, cam.transform.rotation);

            if (targeter != null && targeter.CurrentTarget && targeter.IsAutoAimed)
            {
                shell.transform.LookAt(targeter.CurrentTargetAimPosition);
            }

            Vector2 rot = UnityEngine.Random.insideUnitCircle * spread;
            shell.transform.Rotate(rot.x, rot.y, 0f);
            shell.velocity = shell.transform.forward * 150f;
        }
    }
}

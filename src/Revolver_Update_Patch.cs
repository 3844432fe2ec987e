/*
 * Grows overcharge each frame while a Piercer or Sharpshooter holds alt fire at full charge, and
 * resets it when the gun is released ready or the charge drops. It also drives the Piercer's
 * charge-effect size, crackle pitch, light range and fade from the total charge. The fade goes
 * through a shared MaterialPropertyBlock, so the materials themselves are not changed, and
 * ClearFade undoes it by clearing each renderer's block.
 */
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    [HarmonyPatch(typeof(Revolver), "Update")]
    internal static class Revolver_Update_Patch
    {
        // Accumulate overcharge while the alt fire is being held at full charge.
        static void Postfix(Revolver __instance)
        {
            if (!Overcharge.Applies(__instance)) return;

            OverState s = Overcharge.Get(__instance);
            bool charging = Overcharge.ChargingPierce(__instance);
            bool chargeFull = __instance.pierceShotCharge >= 100f;

            // Growth needs all three: charging, a full base charge and a ready gun. HeldTime only
            // counts those frames, so the acceleration restarts after each reset.
            if (charging && chargeFull && Overcharge.GunReady(__instance))
            {
                s.HeldTime += Time.deltaTime;
                float rate = Plugin.GrowthPerSecond.Value + Plugin.AccelerationPerSecond.Value * s.HeldTime;
                s.Over += rate * Time.deltaTime;
                float cap = Plugin.MaxOvercharge.Value;
                if (cap > 0f && s.Over > cap) s.Over = cap;
            }
            else if (!charging && Overcharge.ShootReady(__instance))
            {
                s.Over = 0f;
                s.HeldTime = 0f;
            }
            else if (!chargeFull)
            {
                s.Over = 0f;
                s.HeldTime = 0f;
            }

            // Apply the visuals while overcharged, otherwise remove the fade.
            if (s.Over > 0f)
            {
                ApplyVisuals(__instance, s);
            }
            else if (s.FadeApplied)
            {
                ClearFade(__instance, s);
            }
        }

        static void ApplyVisuals(Revolver r, OverState s)
        {
            // Sharpshooter shots still get the buff, but none of these visuals.
            if (r.gunVariation != 0) return; // Piercer only

            float total = 100f + s.Over;

            // Grow the charge effect with the total charge (local scale only).
            if (r.chargeEffect != null)
            {
                // Total 100 gives scale 2; total 300 gives 6.
                float scale = total * 0.02f;
                float cap = Plugin.VisualScaleCap.Value;
                if (cap > 0f) scale = Mathf.Min(scale, cap);
                r.chargeEffect.transform.localScale = Vector3.one * scale;
            }

            // Raise the fire crackle pitch.
            AudioSource ceaud = Overcharge.Ceaud(r);
            
            if (ceaud != null)
            {
                // Pitch reaches the cap of 3 at total 600, that is 500 overcharge.
                ceaud.pitch = Mathf.Min(3f, total * 0.005f);
            }
            
            // Widen the charge light.
            Light celight = Overcharge.Celight(r);
            if (celight != null)
            {
                celight.range = total * 0.01f;
            }

            // Fade the charge effect out past FadeStartCharge.
            ApplyFade(r, s, total);
        }

        static readonly int[] ColorProps = {
            Shader.PropertyToID("_Color"),
            Shader.PropertyToID("_TintColor"),
            Shader.PropertyToID("_BaseColor")
        };

        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        static void ApplyFade(Revolver r, OverState s, float total)
        {
            if (r.chargeEffect == null) return;
            float start = Plugin.FadeStartCharge.Value;
            // Example with the defaults: total 750 gives t = 0.5 and an opacity multiplier of
            // lerp(1, 0.8, 0.5) = 0.9.
            float end = Mathf.Max(start + 1f, Plugin.FadeEndCharge.Value);
            float t = Mathf.Clamp01((total - start) / (end - start));

            if (t <= 0f)
            {
                if (s.FadeApplied) ClearFade(r, s);
                return;
            }

            float mult = Mathf.Lerp(1f, Plugin.FadeMinOpacity.Value, t);

            foreach (var renderer in r.chargeEffect.GetComponentsInChildren<Renderer>(true))
            {
                // Base alpha comes from the shared material each frame, so the multiplier is
                // applied fresh and doesn't compound from frame to frame.
                Material mat = renderer.sharedMaterial;
                if (mat == null) continue;
                // Loading the renderer's current block first keeps any other overrides already on
                // it before the colors are set.
                renderer.GetPropertyBlock(Block);
                bool any = false;
                foreach (int prop in ColorProps)
                {
                    if (!mat.HasProperty(prop)) continue;
                    Color c = mat.GetColor(prop);
                    c.a *= mult;
                    Block.SetColor(prop, c);
                    any = true;
                }
                if (any) renderer.SetPropertyBlock(Block);
            }

            s.FadeApplied = true;
        }

        static void ClearFade(Revolver r, OverState s)
        {
            s.FadeApplied = false;
            if (r.chargeEffect == null) return;
            foreach (var renderer in r.chargeEffect.GetComponentsInChildren<Renderer>(true))
            {
                // Null removes every property override on the renderer, returning it to its
                // material's colors.
                renderer.SetPropertyBlock(null);
            }
        }
    }
}

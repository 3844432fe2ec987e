/*
 * Adds overcharge to two shotgun variations: holding alt fire past a full bar keeps building a
 * per-weapon overcharge value, which is stored in a weak table so it is dropped together with its
 * weapon. Each frame the Update postfix grows or clears that value and drives the charge pitch,
 * the rainbow bar color and the bar stretch. When the weapon fires, paired prefix and postfix
 * patches pass data through Harmony's __state. For chainsaws they pad the shoot points and push
 * the new saws. For cores they find newly spawned cores by their clone name and tag them, so that
 * a later Grenade.Explode prefix can enlarge the blast. Firing and disabling the weapon both clear
 * the stored overcharge.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Overshoot;

internal static class ShotgunConfig
{
    /// <summary>
    /// The grenadeForce value that counts as a full bar; overcharge math uses it as the unit of one
    /// extra bar.
    /// </summary>
    public const float FullCharge = 60f;

    public static ConfigEntry<bool> AffectCoreEject;
    public static ConfigEntry<float> GrowthPerSecond;
    public static ConfigEntry<float> AccelerationPerSecond;
    public static ConfigEntry<float> MaxOvercharge;
    public static ConfigEntry<float> DamagePerFull;
    public static ConfigEntry<float> SizePerFull;
    public static ConfigEntry<float> MaxSizeScale;
    public static ConfigEntry<bool> ExtendBar;
    public static ConfigEntry<float> BarLengthCap;
    public static ConfigEntry<float> RainbowCycleLength;
    public static ConfigEntry<bool> AffectSaw;
    public static ConfigEntry<float> OverchargePerExtraSaw;
    public static ConfigEntry<float> ExtraSawSpread;
    public static ConfigEntry<float> ChargePitchPerFull;
    public static ConfigEntry<float> ShotVolumePerFull;
    public static ConfigEntry<float> ShotPitchDropPerFull;

    /// <summary>
    /// Binds every setting in two sections, and chainsaw overcharge reads the growth values from
    /// the core eject section. Bind must run before any patch reads these entries, because until
    /// then they are null.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        AffectCoreEject   = cfg.Bind("Shotgun - Core Eject", "AffectCoreEject", true,
            "Apply overcharge to the core eject shotgun (variation 0).");
        GrowthPerSecond   = cfg.Bind("Shotgun - Core Eject", "GrowthPerSecond", 30f,
            "Overcharge gained per second while holding alt fire past a full bar (60 = one extra full bar).");
        AccelerationPerSecond = cfg.Bind("Shotgun - Core Eject", "AccelerationPerSecond", 20f,
            "Extra growth rate added for each second spent overcharging. 0 = linear.");
        MaxOvercharge     = cfg.Bind("Shotgun - Core Eject", "MaxOvercharge", 0f,
            "Upper limit for overcharge. 0 or less = no limit.");
        DamagePerFull     = cfg.Bind("Shotgun - Core Eject", "DamagePerFull", 1f,
            "Explosion damage multiplier gained per extra full bar (60 overcharge).");
        SizePerFull       = cfg.Bind("Shotgun - Core Eject", "SizePerFull", 0.5f,
            "Explosion size multiplier gained per extra full bar (60 overcharge).");
        MaxSizeScale      = cfg.Bind("Shotgun - Core Eject", "MaxExplosionSizeScale", 0f,
            "Largest allowed explosion size multiplier. 0 or less = no limit.");
        ExtendBar         = cfg.Bind("Shotgun - Core Eject", "ExtendBar", true,
            "Stretch the charge bar as overcharge grows.");
        BarLengthCap      = cfg.Bind("Shotgun - Core Eject", "BarLengthCap", 0f,
            "Largest allowed bar length multiplier. 0 or less = no limit.");
        RainbowCycleLength = cfg.Bind("Shotgun - Core Eject", "RainbowCycleLength", FullCharge,
            "Overcharge needed for the bar color to go around the rainbow once.");
        ChargePitchPerFull = cfg.Bind("Shotgun - Core Eject", "ChargePitchPerFull", 0.25f,
            "How much the charge sound's pitch rises per extra full bar (60 overcharge). Unity caps pitch at 3.");
        ShotVolumePerFull = cfg.Bind("Shotgun - Core Eject", "ShotVolumePerFull", 0.1f,
            "How much louder the release sound gets per extra full bar (volume tops out at 1).");
        ShotPitchDropPerFull = cfg.Bind("Shotgun - Core Eject", "ShotPitchDropPerFull", 0.05f,
            "How much deeper the release sound gets per extra full bar (pitch won't go below 0.4).");

        AffectSaw         = cfg.Bind("Shotgun - Chainsaw", "AffectSaw", true,
            "Apply overcharge to the chainsaw launcher (variation 2). It shares the growth settings in the 'Shotgun - Core Eject' section.");
        OverchargePerExtraSaw = cfg.Bind("Shotgun - Chainsaw", "OverchargePerExtraSaw", 1500f,
            "One extra chainsaw is launched for every this much overcharge.");
        ExtraSawSpread    = cfg.Bind("Shotgun - Chainsaw", "ExtraSawSpread", 0.15f,
            "Extra chainsaws are knocked sideways by this fraction of the launch speed so they fan out instead of stacking.");
    }
}

/// <summary>
/// Per-weapon overcharge data. Over and HeldTime drive growth. OrigScale and OrigPos keep the bar's
/// transform from the first time it was stretched, so each later stretch starts from that base
/// instead of compounding.
/// </summary>
internal class ShotgunState
{
    public float Over;
    public float HeldTime;
    public bool HasOrigScale;
    public Vector3 OrigScale;
    public Vector3 OrigPos;
    public bool BarScaled;
}

internal static class ShotgunAccess
{
    private static readonly ConditionalWeakTable<Shotgun, ShotgunState> States =
        new ConditionalWeakTable<Shotgun, ShotgunState>();
    public static ShotgunState Get(Shotgun sg) => States.GetOrCreateValue(sg);

    /// <summary>
    /// Only variations 0 and 2 can overcharge, each behind its own toggle; any other variation, or
    /// the global switch being off, returns false.
    /// </summary>
    public static bool Applies(Shotgun sg)
    {
        if (!Plugin.Enabled.Value) return false;
        if (sg.variation == 0) return ShotgunConfig.AffectCoreEject.Value;
        if (sg.variation == 2) return ShotgunConfig.AffectSaw.Value;
        return false;
    }

    /// <summary>
    /// References to the weapon's private fields, read and written in place through Harmony field
    /// accessors.
    /// </summary>
    public static readonly AccessTools.FieldRef<Shotgun, bool> Charging =
        AccessTools.FieldRefAccess<Shotgun, bool>("charging");
    public static readonly AccessTools.FieldRef<Shotgun, float> Force =
        AccessTools.FieldRefAccess<Shotgun, float>("grenadeForce");
    public static readonly AccessTools.FieldRef<Shotgun, Vector3> GrenadeVector =
        AccessTools.FieldRefAccess<Shotgun, Vector3>("grenadeVector");
    public static readonly AccessTools.FieldRef<Shotgun, Slider> Bar =
        AccessTools.FieldRefAccess<Shotgun, Slider>("chargeSlider");
    public static readonly AccessTools.FieldRef<Shotgun, AudioSource> ChargeSound =
        AccessTools.FieldRefAccess<Shotgun, AudioSource>("tempChargeSound");
    public static readonly AccessTools.FieldRef<Shotgun, AudioSource> GunAudio =
        AccessTools.FieldRefAccess<Shotgun, AudioSource>("gunAud");
    public static readonly AccessTools.FieldRef<Shotgun, List<Chainsaw>> Chainsaws =
        AccessTools.FieldRefAccess<Shotgun, List<Chainsaw>>("currentChainsaws");
    public static readonly AccessTools.FieldRef<Shotgun, GameObject> Cam =
        AccessTools.FieldRefAccess<Shotgun, GameObject>("cam");
    public static readonly AccessTools.FieldRef<Shotgun, CameraFrustumTargeter?> Targeter =
        AccessTools.FieldRefAccess<Shotgun, CameraFrustumTargeter?>("targeter");

    /// <summary>
    /// Uses the camera's forward, or world forward if the camera is missing; a locked auto-aim
    /// target replaces it with the direction from the camera's default position.
    /// </summary>
    public static Vector3 AimDirection(Shotgun sg)
    {
        GameObject cam = Cam(sg);
        Vector3 dir = cam != null ? cam.transform.forward : Vector3.forward;
        CameraFrustumTargeter? t = Targeter(sg);
        if (t != null && t.CurrentTarget && t.IsAutoAimed)
        {
            dir = t.GetAimDirectionFrom(MonoSingleton<CameraController>.Instance.GetDefaultPos());
        }
        return dir;
    }

    public static void RestoreBar(Shotgun sg, ShotgunState s)
    {
        // The flag is cleared before restoring, so repeat calls do nothing. HasOrigScale stays
        // set, which keeps the first captured transform as the base.
        if (!s.BarScaled) return;
        s.BarScaled = false;
        Slider slider = Bar(sg);
        if (slider != null && s.HasOrigScale)
        {
            slider.transform.localScale = s.OrigScale;
            slider.transform.localPosition = s.OrigPos;
        }
    }

    /// <summary>
    /// Relies on Unity naming instances of a prefab with a "(Clone)" suffix, so this matches cores
    /// spawned from this weapon's grenade prefab, including ones fired earlier.
    /// </summary>
    public static bool IsCore(Rigidbody rb, Shotgun sg)
    {
        return sg.grenade != null &&
               rb.gameObject.name == sg.grenade.name + "(Clone)";
    }
}

[HarmonyPatch(typeof(Shotgun), "Update")]
internal static class Shotgun_Update_Patch
{
    private static void Postfix(Shotgun __instance)
    {
        if (!ShotgunAccess.Applies(__instance)) return;
        ShotgunState s = ShotgunAccess.Get(__instance);
        bool charging = ShotgunAccess.Charging(__instance);
        float force = ShotgunAccess.Force(__instance);

        // Overcharge builds only while alt fire is held with the bar already full.
        if (charging && force >= ShotgunConfig.FullCharge)
        {
            s.HeldTime += Time.deltaTime;
            // Growth speeds up with holding time: with 30 per second and 20 of acceleration, the
            // rate after 1 second is 50, and about 40 overcharge has built up by then.
            float rate = ShotgunConfig.GrowthPerSecond.Value +
                         ShotgunConfig.AccelerationPerSecond.Value * s.HeldTime;
            s.Over += rate * Time.deltaTime;
            float cap = ShotgunConfig.MaxOvercharge.Value;
            if (cap > 0f && s.Over > cap) s.Over = cap;
        }
        else if (!charging && force <= 0.001f || (charging && force < ShotgunConfig.FullCharge))
        {
            s.Over = 0f;
            s.HeldTime = 0f;
        }

        if (s.Over > 0f) ApplyVisuals(__instance, s);
        else ShotgunAccess.RestoreBar(__instance, s);
    }

    private static void ApplyVisuals(Shotgun sg, ShotgunState s)
    {
        // Total is the full bar plus overcharge: Over 60 gives 120, twice a full bar.
        float total = ShotgunConfig.FullCharge + s.Over;

        AudioSource? charge = ShotgunAccess.ChargeSound(sg);
        if (charge != null)
        {
            // Over 120 with 0.25 per full bar gives pitch 1.5; the result is clamped at 3.
            charge.pitch = Mathf.Min(3f, 1f + (s.Over / ShotgunConfig.FullCharge) *
                                               ShotgunConfig.ChargePitchPerFull.Value);
        }

        if (sg.variation == 0 && sg.sliderFill != null)
        {
            // The cycle length is kept at 1 or more to avoid dividing by zero, and Repeat wraps
            // the hue, so Over 90 with cycle 60 gives hue 0.5.
            float cycle = Mathf.Max(1f, ShotgunConfig.RainbowCycleLength.Value);
            sg.sliderFill.color = Color.HSVToRGB(
                Mathf.Repeat(s.Over / cycle, 1f), 1f, 1f);
        }

        if (ShotgunConfig.ExtendBar.Value)
        {
            Slider? slider = ShotgunAccess.Bar(sg);
            if (slider != null)
            {
                var t = slider.transform;
                // The original transform is captured once, before the first stretch, so RestoreBar
                // can put the bar back.
                if (!s.HasOrigScale)
                {
                    s.OrigScale = t.localScale;
                    s.OrigPos = t.localPosition;
                    s.HasOrigScale = true;
                }

                float mult = total / ShotgunConfig.FullCharge;
                float cap = ShotgunConfig.BarLengthCap.Value;
                if (cap > 0f) mult = Mathf.Min(mult, cap);

                bool horizontal = slider.direction == Slider.Direction.LeftToRight ||
                                  slider.direction == Slider.Direction.RightToLeft;

                Vector3 scale = s.OrigScale;
                // Only the axis the bar fills along is stretched: x for horizontal directions, y
                // for vertical ones.
                if (horizontal) scale.x *= mult; else scale.y *= mult;
                t.localScale = scale;

                var rt = t as RectTransform;
                if (rt != null)
                {
                    Rect r = rt.rect;
                    Vector3 anchor = Vector3.zero;
                    switch (slider.direction)
                    {
                        case Slider.Direction.LeftToRight: anchor.x = r.xMin; break;
                        case Slider.Direction.RightToLeft: anchor.x = r.xMax; break;
                        case Slider.Direction.BottomToTop: anchor.y = r.yMin; break;
                        case Slider.Direction.TopToBottom: anchor.y = r.yMax; break;
                    }
                    // Shifts the bar so the edge where filling starts stays fixed. For LeftToRight
                    // with xMin -50 and the x scale going from 1 to 2, local.x is -50, so the
                    // position moves +50 along the rotated x axis.
                    Vector3 local = Vector3.Scale(anchor, scale - s.OrigScale);
                    t.localPosition = s.OrigPos - t.localRotation * local;
                }

                s.BarScaled = true;
            }
        }
    }
}

[HarmonyPatch(typeof(Shotgun), "OnDisable")]
internal static class Shotgun_OnDisable_Patch
{
    private static void Postfix(Shotgun __instance)
    {
        // Variation 1 is skipped. Other variations are reset without checking Applies, so a bar
        // stretched while the feature was on is still restored after it is switched off.
        if (__instance.variation == 1) return;
        ShotgunState s = ShotgunAccess.Get(__instance);
        s.Over = 0f;
        s.HeldTime = 0f;
        ShotgunAccess.RestoreBar(__instance, s);
    }
}

/// <summary>
/// Passes data from the saw Prefix to its Postfix and Finalizer: the charge at fire time, the
/// original shoot point array, and the saw list size before the shot, used to find the new saws.
/// </summary>
internal class SawShotState
{
    public float Over;
    public Transform[]? Original;
    public int OriginalCount;
    public int ListCountBefore;
}

[HarmonyPatch(typeof(Shotgun), "ShootSaw", new Type[] { typeof(bool) })]
internal static class Shotgun_ShootSaw_Patch
{
    private static void Prefix(Shotgun __instance, bool noSaw, out SawShotState? __state)
    {
        __state = null;
        // A null state tells the Postfix and Finalizer to do nothing.
        if (noSaw || __instance.variation != 2 || !ShotgunAccess.Applies(__instance)) return;
        float over = ShotgunAccess.Get(__instance).Over;
        if (over <= 0f) return;

        Transform[]? orig = __instance.shootPoints;
        List<Chainsaw>? list = ShotgunAccess.Chainsaws(__instance);
        __state = new SawShotState
        {
            Over = over,
            Original = orig,
            OriginalCount = orig != null ? orig.Length : 0,
            ListCountBefore = list != null ? list.Count : 0,
        };

        // One extra saw per configured step: over 3000 at 1500 per saw gives 2 extras. The step is
        // kept at 1 or more.
        int extra = Mathf.FloorToInt(over / Mathf.Max(1f, ShotgunConfig.OverchargePerExtraSaw.Value));
        if (extra > 0 && orig != null && orig.Length > 0)
        {
            var padded = new Transform[orig.Length + extra];
            orig.CopyTo(padded, 0);
            // The padding slots repeat the first shoot point, so the game fires extra saws from
            // the same spot.
            for (int i = orig.Length; i < padded.Length; i++) padded[i] = orig[0];
            __instance.shootPoints = padded;
        }
    }

    private static void Postfix(Shotgun __instance, SawShotState? __state)
    {
        if (__state == null) return;
        ShotgunState s = ShotgunAccess.Get(__instance);
        // Overcharge is spent on this shot.
        s.Over = 0f;
        s.HeldTime = 0f;

        List<Chainsaw>? list = ShotgunAccess.Chainsaws(__instance);
        if (list == null) return;

        Vector3 dir = ShotgunAccess.AimDirection(__instance);
        float over = __state.Over;
        // Speed used for the sideways kick. Over 3000 gives (60 + 3000 + 10) * 1.5 = 4605, and
        // with spread 0.15 a push of about 690.
        float pairSpeed = (ShotgunConfig.FullCharge + over + 10f) * 1.5f;

        // Only saws added by this shot are touched, starting at the list size recorded in the
        // Prefix.
        for (int i = __state.ListCountBefore; i < list.Count; i++)
        {
            Chainsaw? saw = list[i];
            if (saw == null) continue;
            Rigidbody? rb = saw.GetComponent<Rigidbody>();
            if (rb == null) continue;
            // Every new saw, padded or not, gets an extra push along the aim of 1.5 times the
            // overcharge.
            rb.AddForce(dir * over * 1.5f, ForceMode.VelocityChange);

            // Saws past the original shoot point count come from the padding added in the
            // Prefix, which repeats shootPoints[0]. Knock them sideways so they don't stack.
            bool extra = i - __state.ListCountBefore >= __state.OriginalCount;
            if (extra)
            {
                // A random sideways direction is taken perpendicular to the aim; nearly parallel
                // samples are skipped instead of normalizing a near-zero vector.
                Vector3 side = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, dir);
                if (side.sqrMagnitude > 0.0001f)
                {
                    rb.AddForce(side.normalized * pairSpeed *
                                ShotgunConfig.ExtraSawSpread.Value, ForceMode.VelocityChange);
                }
            }
        }

        AudioSource? aud = ShotgunAccess.GunAudio(__instance);
        if (aud != null)
        {
            float t = over / ShotgunConfig.FullCharge;
            // Both changes scale with the number of extra bars: Over 120 raises volume by 0.2
            // (capped at 1) and lowers pitch by 0.1 (floored at 0.4).
            aud.volume = Mathf.Min(1f, aud.volume + t * ShotgunConfig.ShotVolumePerFull.Value);
            aud.pitch = Mathf.Max(0.4f, aud.pitch - t * ShotgunConfig.ShotPitchDropPerFull.Value);
        }
    }

    // Harmony runs this even if ShootSaw throws, so the padded array never stays on the weapon.
    // Returning the incoming exception rethrows it unchanged.
    private static Exception? Finalizer(Shotgun __instance, SawShotState? __state, Exception? __exception)
    {
        if (__state != null && __state.Original != null)
            __instance.shootPoints = __state.Original;
        return __exception;
    }
}

/// <summary>
/// Instance IDs of cores that already existed before the shot, so the Postfix affects only the new
/// ones.
/// </summary>
internal class SinkShotState
{
    public float Over;
    public HashSet<int> Existing = null!;
}

internal class CoreTag
{
    public float Total;
}

internal static class Cores
{
    /// <summary>
    /// Each extra full bar adds DamagePerFull: total 120 means one extra bar, so the multiplier is
    /// 1 + 1 * 1 = 2.
    /// </summary>
    public static float DamageMult(float total)
    {
        float over = (total - ShotgunConfig.FullCharge) / ShotgunConfig.FullCharge;
        return 1f + over * ShotgunConfig.DamagePerFull.Value;
    }
    /// <summary>
    /// Same scale as damage: total 120 at 0.5 per bar gives 1.5, then capped by
    /// MaxExplosionSizeScale when that is positive.
    /// </summary>
    public static float SizeMult(float total)
    {
        float over = (total - ShotgunConfig.FullCharge) / ShotgunConfig.FullCharge;
        float mult = 1f + over * ShotgunConfig.SizePerFull.Value;
        float cap = ShotgunConfig.MaxSizeScale.Value;
        return cap > 0f ? Mathf.Min(mult, cap) : mult;
    }

    /// <summary>
    /// Links each boosted core's grenade to its charge total, read back when it explodes. Weak keys
    /// let entries go away with their grenades.
    /// </summary>
    public static readonly ConditionalWeakTable<Grenade, CoreTag> Tags =
        new ConditionalWeakTable<Grenade, CoreTag>();
}

[HarmonyPatch(typeof(Shotgun), "ShootSinks")]
internal static class Shotgun_ShootSinks_Patch
{
    private static void Prefix(Shotgun __instance, out SinkShotState? __state)
    {
        __state = null;
        if (!ShotgunAccess.Applies(__instance)) return;
        float over = ShotgunAccess.Get(__instance).Over;
        if (over <= 0f) return;

        var existing = new HashSet<int>();
        // Scans every rigidbody in the scene, which costs a full search on each overcharged core
        // shot.
        foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (ShotgunAccess.IsCore(rb, __instance)) existing.Add(rb.GetInstanceID());
        }
        __state = new SinkShotState { Over = over, Existing = existing };
    }

    private static void Postfix(Shotgun __instance, SinkShotState? __state)
    {
        if (__state == null) return;
        ShotgunState s = ShotgunAccess.Get(__instance);
        s.Over = 0f;
        s.HeldTime = 0f;

        float over = __state.Over;
        float total = ShotgunConfig.FullCharge + over;
        // Uses the weapon's stored grenade launch vector, so the extra velocity follows the core's
        // own launch direction.
        Vector3 dir = ShotgunAccess.GrenadeVector(__instance);

        foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (!ShotgunAccess.IsCore(rb, __instance)) continue;
            if (__state.Existing.Contains(rb.GetInstanceID())) continue;
            rb.AddForce(dir * over, ForceMode.VelocityChange);
            // Spin grows with overcharge, three times the extra forward velocity.
            rb.AddTorque(UnityEngine.Random.insideUnitSphere * over * 3f, ForceMode.VelocityChange);

            Grenade? grenade = rb.GetComponentInChildren<Grenade>();
            if (grenade != null)
            {
                Cores.Tags.GetOrCreateValue(grenade).Total = total;
                // Damage is multiplied into the grenade's existing multiplier, while size waits
                // for the Explode prefix via the tag.
                grenade.totalDamageMultiplier *= Cores.DamageMult(total);
            }
        }

        AudioSource? aud = ShotgunAccess.GunAudio(__instance);
        if (aud != null)
        {
            float t = over / ShotgunConfig.FullCharge;
            aud.volume = Mathf.Min(1f, aud.volume + t * ShotgunConfig.ShotVolumePerFull.Value);
            aud.pitch = Mathf.Max(0.4f, aud.pitch - t * ShotgunConfig.ShotPitchDropPerFull.Value);
        }
    }
}

[HarmonyPatch(typeof(Grenade), "Explode")]
internal static class Grenade_Explode_Patch
{
    private static void Prefix(Grenade __instance, ref float sizeMultiplier)
    {
        // Grenades without a tag, meaning anything this shotgun didn't overcharge, explode
        // unchanged.
        if (!Cores.Tags.TryGetValue(__instance, out CoreTag tag)) return;
        sizeMultiplier *= Cores.SizeMult(tag.Total);
    }
}

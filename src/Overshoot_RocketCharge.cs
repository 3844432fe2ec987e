/*
 * Tunes three rocket launcher variations through BepInEx settings and Harmony patches. Variation 0
 * drives frozen rockets backwards every physics step and speeds up the timer tick from its cached
 * pitch. Variation 1 builds overcharge in a per-launcher CannonState during Update. Around
 * ShootCannonball, the prefix snapshots that charge and the postfix enlarges the fired ball and
 * tags it, so a Cannonball FixedUpdate postfix can add gravity. Variation 2 refills napalm fuel
 * before Update and afterwards ramps a per-launcher value that drives the meter, arm and spray
 * sound. Per-instance state lives in ConditionalWeakTables, and private game fields are reached
 * through AccessTools field refs.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Overshoot
{
    // Per-variation tuning for the rocket launcher
    internal static class RocketLauncherConfig
    {
        /// <summary>
        /// Freezeframe settings: the reverse-flight toggle and speed, and the tick-sound
        /// multiplier.
        /// </summary>
        public static ConfigEntry<bool> AffectFreezeframe;
        public static ConfigEntry<float> ReverseSpeedMultiplier;
        public static ConfigEntry<float> TickSpeedMultiplier;

        /// <summary>
        /// Cannonball settings. Per-full values scale linearly with overcharge, and a cap of 0
        /// means no cap where the patches check for a positive cap.
        /// </summary>
        public static ConfigEntry<bool> AffectCannonball;
        public static ConfigEntry<float> CannonGrowthPerSecond;
        public static ConfigEntry<float> CannonAccelerationPerSecond;

        /// <summary>
        /// Read only when positive; 0 leaves overcharge unbounded.
        /// </summary>
        public static ConfigEntry<float> CannonMaxOvercharge;

        public static ConfigEntry<float> CannonDamagePerFull;
        public static ConfigEntry<float> CannonSizePerFull;
        public static ConfigEntry<float> CannonMaxSizeScale;
        public static ConfigEntry<float> CannonSpeedPerFull;
        public static ConfigEntry<float> CannonGravityPerFull;
        /// <summary>
        /// The default of 1e9 means the Min in the shoot patch practically never limits the bonus.
        /// </summary>
        public static ConfigEntry<float> CannonMaxGravityBonus;
        public static ConfigEntry<float> CannonRainbowCycleFulls;
        public static ConfigEntry<float> CannonArmTurnsPerFull;
        public static ConfigEntry<float> CannonChargePitchPerFull;
        public static ConfigEntry<float> CannonShotVolumePerFull;
        public static ConfigEntry<float> CannonShotPitchDropPerFull;

        /// <summary>
        /// Firestarter settings for infinite fuel, the ramp and the spray sound.
        /// </summary>
        public static ConfigEntry<bool> AffectFirestarter;
        public static ConfigEntry<bool> InfiniteOil;
        public static ConfigEntry<float> OilRampPerSecond;
        public static ConfigEntry<float> OilDecayPerSecond;
        public static ConfigEntry<float> OilMaxSpread;
        public static ConfigEntry<int> OilMaxPerShot;
        public static ConfigEntry<float> OilExtraPerRamp;
        public static ConfigEntry<float> OilSpreadRiseRate;
        public static ConfigEntry<float> OilSoundPitchRise;
        public static ConfigEntry<float> OilSoundVolumeRise;

        /// <summary>
        /// Must run before any patch reads .Value, because every field here stays null until it is
        /// bound.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            AffectFreezeframe = cfg.Bind("Rocket Launcher - Freezeframe", "AffectFreezeframe", true,
                "Freezeframe: frozen rockets fly backwards and the tick sound speeds up.");
            ReverseSpeedMultiplier = cfg.Bind("Rocket Launcher - Freezeframe", "ReverseSpeedMultiplier", 1f,
                "Speed of backwards rockets, as a multiple of their normal forward speed.");
            TickSpeedMultiplier = cfg.Bind("Rocket Launcher - Freezeframe", "TickSpeedMultiplier", 5f,
                "How much faster the clock-tick sound plays (done by raising its pitch).");
            AffectCannonball = cfg.Bind("Rocket Launcher - SRS Cannonball", "AffectCannonball", true,
                "SRS (variation 1): keep charging past full for a bigger, harder, heavier cannonball.");
            CannonGrowthPerSecond = cfg.Bind("Rocket Launcher - SRS Cannonball", "GrowthPerSecond", 1f,
                "Extra fulls gained per second once the charge is full.");
            CannonAccelerationPerSecond = cfg.Bind("Rocket Launcher - SRS Cannonball", "AccelerationPerSecond", 0.15f,
                "The growth rate itself rises by this much per second held.");
            CannonMaxOvercharge = cfg.Bind("Rocket Launcher - SRS Cannonball", "MaxOvercharge", 0f, "Cap on extra fulls (0 = no cap).");
            CannonDamagePerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "DamagePerFull", 1f,
                "Cannonball damage goes up by this fraction of its base damage per extra full.");
            CannonSizePerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "SizePerFull", 0.15f,
                "Cannonball scale goes up by this fraction per extra full.");
            CannonMaxSizeScale = cfg.Bind("Rocket Launcher - SRS Cannonball", "MaxSizeScale", 0f,
                "Largest cannonball scale multiplier (0 = no cap).");
            CannonSpeedPerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "LaunchSpeedPerFull", 0.25f,
                "Extra launch speed per extra full, as a multiple of the game's full-charge speed (150).");
            CannonGravityPerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "GravityBonusPerFull", 0.05f,
                "Extra gravity (fraction of normal) per extra full, so it falls slightly faster.");
            CannonMaxGravityBonus = cfg.Bind("Rocket Launcher - SRS Cannonball", "MaxGravityBonus", 1e9f,
                "Cap on the extra gravity fraction.");
            CannonRainbowCycleFulls = cfg.Bind("Rocket Launcher - SRS Cannonball", "RainbowCycleFulls", 3f,
                "Extra fulls for one trip around the rainbow (the core eject uses 1, so this is slower).");
            CannonArmTurnsPerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "ArmTurnsPerFull", 1f,
                "How many extra full turns the timer arm makes per extra full.");
            CannonChargePitchPerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "ChargePitchPerFull", 0.15f,
                "Charge sound keeps rising by this much pitch per extra full (max 3).");
            CannonShotVolumePerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "ShotVolumePerFull", 0.1f,
                "Launch sound gets this much louder per extra full.");
            CannonShotPitchDropPerFull = cfg.Bind("Rocket Launcher - SRS Cannonball", "ShotPitchDropPerFull", 0.05f,
                "Launch sound gets this much deeper per extra full (not below 0.3).");

            AffectFirestarter = cfg.Bind("Rocket Launcher - Firestarter", "AffectFirestarter", true,
                "Firestarter (variation 2): infinite oil, a rising arm, and spread + oil count that grow with it.");
            InfiniteOil = cfg.Bind("Rocket Launcher - Firestarter", "InfiniteOil", true, "Oil never runs out.");
            OilRampPerSecond = cfg.Bind("Rocket Launcher - Firestarter", "RampPerSecond", 1f,
                "How fast the arm climbs while spraying. It never stops: 1 = one full turn of the arm per second.");
            OilDecayPerSecond = cfg.Bind("Rocket Launcher - Firestarter", "DecayPerSecond", 0.5f,
                "How fast the arm falls back when you stop spraying.");
            OilMaxSpread = cfg.Bind("Rocket Launcher - Firestarter", "MaxSpread", 60f,
                "The spread cone (degrees) approaches this as the arm climbs; it can't get wider than this.");
            OilSpreadRiseRate = cfg.Bind("Rocket Launcher - Firestarter", "SpreadRiseRate", 0.25f,
                "How quickly the spread approaches MaxSpread as the arm climbs (higher = wider sooner).");
            OilMaxPerShot = cfg.Bind("Rocket Launcher - Firestarter", "MaxOilPerShot", 6,
                "Cap on oil projectiles per spray tick (0 = no cap, so it keeps growing). The game sprays 50 ticks a second, so a high count means a LOT of projectiles.");
            OilExtraPerRamp = cfg.Bind("Rocket Launcher - Firestarter", "ExtraOilPerRamp", 5f,
                "Extra oil projectiles per tick for each full turn of the arm.");
            OilSoundPitchRise = cfg.Bind("Rocket Launcher - Firestarter", "SoundPitchRise", 0.4f,
                "Spray sound pitch rises by this much with the arm at the top.");
            OilSoundVolumeRise = cfg.Bind("Rocket Launcher - Firestarter", "SoundVolumeRise", 0.4f,
                "Spray sound gets this much louder (fraction of its volume) with the arm at the top.");
        }
    }

    internal static class RocketAccess
    {
        /// <summary>
        /// Gates both Freezeframe patches on the master switch and the Freezeframe toggle.
        /// </summary>
        public static bool Applies() => Plugin.Enabled.Value && RocketLauncherConfig.AffectFreezeframe.Value;

        /// <summary>
        /// Field refs read and write the private Grenade fields directly on each instance.
        /// </summary>
        public static readonly AccessTools.FieldRef<Grenade, Rigidbody> Rb =
            AccessTools.FieldRefAccess<Grenade, Rigidbody>("rb");
        public static readonly AccessTools.FieldRef<Grenade, GameObject> FreezeEffect =
            AccessTools.FieldRefAccess<Grenade, GameObject>("freezeEffect");

        /// <summary>
        /// Pitch first seen for each tick AudioSource, boxed as object because ConditionalWeakTable
        /// values must be reference types.
        /// </summary>
        public static readonly ConditionalWeakTable<AudioSource, object> TickOrigPitch =
            new ConditionalWeakTable<AudioSource, object>();
    }

    // Sends a frozen rocket flying backwards and hides its freeze effect.
    [HarmonyPatch(typeof(Grenade), "FixedUpdate")]
    internal static class Grenade_FixedUpdate_Patch
    {
        private static void Postfix(Grenade __instance)
        {
            if (!RocketAccess.Applies()) return;
            // Only moving rockets that are frozen are affected; grenades and zero-speed rockets
            // pass through.
            if (!(__instance.rocket && __instance.rocketSpeed != 0f) || !__instance.frozen) return;
            Rigidbody rb = RocketAccess.Rb(__instance);
            // Setting velocity on a kinematic body has no effect, so those are left alone.
            if (rb == null || rb.isKinematic) return;
            // Set on every physics step after the game's own update, so the backwards velocity
            // replaces whatever the game applied. Example: speed 100 with multiplier 1 moves the
            // rocket 100 units/s opposite its facing.
            rb.velocity = -__instance.transform.forward * __instance.rocketSpeed * RocketLauncherConfig.ReverseSpeedMultiplier.Value;
            // Stops any spin, so the rocket keeps facing the way it reverses along.
            rb.angularVelocity = Vector3.zero;
            GameObject fx = RocketAccess.FreezeEffect(__instance);
            // The freeze effect is hidden rather than destroyed and only switched off while
            // active.
            if (fx != null && fx.activeSelf) fx.SetActive(false);
        }
    }

    // Speeds up Freezeframe's clock-tick sound by raising its pitch from the original.
    [HarmonyPatch(typeof(RocketLauncher), "Update")]
    internal static class RocketLauncher_Update_Patch
    {
        private static void Postfix(RocketLauncher __instance)
        {
            // Only variation 0 (Freezeframe) has its tick changed.
            if (!RocketAccess.Applies() || __instance.variation != 0) return;
            AudioSource tick = __instance.currentTimerTickSound;
            if (tick == null) return;
            // Caches the first pitch seen, so each frame multiplies the original rather than
            // compounding on last frame's result.
            if (!RocketAccess.TickOrigPitch.TryGetValue(tick, out object orig))
            {
                orig = tick.pitch;
                RocketAccess.TickOrigPitch.Add(tick, orig);
            }
            // Example: original pitch 1 with multiplier 5 gives 5. The 0.01 floor keeps a zero or
            // negative setting from silencing or reversing the sound.
            tick.pitch = (float)orig * Mathf.Max(0.01f, RocketLauncherConfig.TickSpeedMultiplier.Value);
        }
    }

    internal class CannonState
    {
        public float Over;    // overcharge past full, in "fulls"
        public float Held;    // seconds held past full (drives acceleration)
        public float Launching; // overcharge snapshot taken as it launches
    }

    internal class CannonTag
    {
        /// <summary>
        /// Fraction of the body's gravity added each physics step; 0.1 means 10% heavier fall.
        /// </summary>
        public float GravityBonus;
    }

    internal static class CannonAccess
    {
        /// <summary>
        /// Cannonball patches act only on variation 1 (SRS).
        /// </summary>
        public static bool Applies(RocketLauncher rl) =>
            Plugin.Enabled.Value && RocketLauncherConfig.AffectCannonball.Value && rl.variation == 1;

        /// <summary>
        /// GetOrCreateValue hands each launcher a zeroed state the first time it is asked, and
        /// entries go away with the launcher.
        /// </summary>
        public static readonly ConditionalWeakTable<RocketLauncher, CannonState> States =
            new ConditionalWeakTable<RocketLauncher, CannonState>();
        /// <summary>
        /// Marks balls that were already boosted, so the shoot patch never picks one twice and the
        /// FixedUpdate patch can find its bonus.
        /// </summary>
        public static readonly ConditionalWeakTable<Cannonball, CannonTag> Balls =
            new ConditionalWeakTable<Cannonball, CannonTag>();

        /// <summary>
        /// cbCharge is the game's own charge value. Full is 1 here, and 0 or less counts as empty.
        /// </summary>
        public static readonly AccessTools.FieldRef<RocketLauncher, float> CbCharge =
            AccessTools.FieldRefAccess<RocketLauncher, float>("cbCharge");
        public static readonly AccessTools.FieldRef<RocketLauncher, RectTransform> TimerArm =
            AccessTools.FieldRefAccess<RocketLauncher, RectTransform>("timerArm");
        public static readonly AccessTools.FieldRef<RocketLauncher, Image[]> Colorables =
            AccessTools.FieldRefAccess<RocketLauncher, Image[]>("variationColorables");
        public static readonly AccessTools.FieldRef<RocketLauncher, float[]> Transparencies =
            AccessTools.FieldRefAccess<RocketLauncher, float[]>("colorablesTransparencies");
        public static readonly AccessTools.FieldRef<RocketLauncher, AudioSource> ChargeSound =
            AccessTools.FieldRefAccess<RocketLauncher, AudioSource>("chargeSound");
        public static readonly AccessTools.FieldRef<RocketLauncher, AudioSource> Aud =
            AccessTools.FieldRefAccess<RocketLauncher, AudioSource>("aud");
        public static readonly AccessTools.FieldRef<Cannonball, Rigidbody> BallRb =
            AccessTools.FieldRefAccess<Cannonball, Rigidbody>("rb");
    }

    // Holding past full overcharges the charge: the arm keeps spinning, light recolours
    // it through the rainbow (same path the core eject uses), and the charge sound keeps
    // getting higher.
    [HarmonyPatch(typeof(RocketLauncher), "Update")]
    internal static class RocketLauncher_CannonCharge_Patch
    {
        private static void Postfix(RocketLauncher __instance)
        {
            if (!CannonAccess.Applies(__instance)) return;
            CannonState s = CannonAccess.States.GetOrCreateValue(__instance);
            float charge = CannonAccess.CbCharge(__instance);
            InputManager im = MonoSingleton<InputManager>.Instance;
            // Overcharge grows only while alt fire (Fire2) is held; a missing InputManager counts
            // as not pressed.
            bool fire = im != null && im.InputSource.Fire2.IsPressed;
            if (charge >= 1f && fire)
            {
                // Rate is computed before Held is advanced, so the first frame uses the base
                // growth. Example: growth 1, acceleration 0.15 and 2 s held give 1.3 fulls per
                // second.
                float rate = RocketLauncherConfig.CannonGrowthPerSecond.Value
                           + RocketLauncherConfig.CannonAccelerationPerSecond.Value * s.Held;
                s.Held += Time.deltaTime;
                s.Over += rate * Time.deltaTime;
                float cap = RocketLauncherConfig.CannonMaxOvercharge.Value;
                if (cap > 0f) s.Over = Mathf.Min(s.Over, cap);
            }
            else if (charge <= 0f)
            {
                s.Over = 0f;
                s.Held = 0f;
            }
            // Without overcharge the game's own arm, colour and sound are left untouched.
            if (s.Over <= 0f) return;

            // keep the arm going round, and recolour it with the same rainbow the core eject uses
            RectTransform arm = CannonAccess.TimerArm(__instance);
            if (arm != null)
            {
                // Negative Z turns the arm the same way for every full. Example: Over 1.5 with one
                // turn per full gives -540°, a turn and a half.
                arm.localRotation = Quaternion.Euler(0f, 0f,
                    -s.Over * 360f * RocketLauncherConfig.CannonArmTurnsPerFull.Value);
            }
            Image[] imgs = CannonAccess.Colorables(__instance);
            float[] alphas = CannonAccess.Transparencies(__instance);
            if (imgs != null)
            {
                // The 0.01 floor prevents a divide by zero in the hue. Example: cycle 3 with Over
                // 4.5 gives hue Repeat(1.5, 1) = 0.5, cyan.
                float cycle = Mathf.Max(0.01f, RocketLauncherConfig.CannonRainbowCycleFulls.Value);
                Color rainbow = Color.HSVToRGB(Mathf.Repeat(s.Over / cycle, 1f), 1f, 1f);
                for (int i = 0; i < imgs.Length; i++)
                {
                    if (imgs[i] == null) continue;
                    // Keeps each image's alpha from the game's transparency array when it has an
                    // entry, otherwise its current alpha, so only the hue changes.
                    float a = (alphas != null && i < alphas.Length) ? alphas[i] : imgs[i].color.a;
                    imgs[i].color = new Color(rainbow.r, rainbow.g, rainbow.b, a);
                }
            }
            // the charge sound gets higher the longer it's held
            AudioSource charging = CannonAccess.ChargeSound(__instance);
            if (charging != null)
            {
                // Starts at 1.5 and climbs, for example Over 2 at 0.15 per full gives 1.8. Capped
                // at 3.
                charging.pitch = Mathf.Min(3f, 1.5f + s.Over * RocketLauncherConfig.CannonChargePitchPerFull.Value);
            }
        }
    }

    // Capture the overcharge and grow the fired cannonball: harder hit, bigger, faster,
    // heavier in the air, with a louder and deeper launch sound.
    [HarmonyPatch(typeof(RocketLauncher), "ShootCannonball")]
    internal static class RocketLauncher_ShootCannonball_Patch
    {
        /// <summary>
        /// Runs before the original, so the postfix works from the overcharge held at the moment of
        /// firing.
        /// </summary>
        private static void Prefix(RocketLauncher __instance)
        {
            if (!CannonAccess.Applies(__instance)) return;
            CannonState s = CannonAccess.States.GetOrCreateValue(__instance);
            s.Launching = s.Over;
        }

        /// <summary>
        /// Clears all state before any early return, so the next charge starts from zero whether or
        /// not a ball is found.
        /// </summary>
        private static void Postfix(RocketLauncher __instance)
        {
            if (!CannonAccess.Applies(__instance)) return;
            CannonState s = CannonAccess.States.GetOrCreateValue(__instance);
            float over = s.Launching;
            s.Launching = 0f;
            s.Over = 0f;
            s.Held = 0f;
            if (over <= 0f) return;

            // The fired ball is taken to be the untagged Cannonball from the current weapon that
            // is closest to the camera. A missing GunControl drops the weapon filter.
            GameObject mine = MonoSingleton<GunControl>.Instance != null ? MonoSingleton<GunControl>.Instance.currentWeapon : null;
            Vector3 here = MonoSingleton<CameraController>.Instance.transform.position;
            Cannonball best = null;
            float bestDist = float.MaxValue;
            foreach (Cannonball cb in UnityEngine.Object.FindObjectsOfType<Cannonball>())
            {
                // Tagged balls were boosted by an earlier shot and are skipped.
                if (cb == null || CannonAccess.Balls.TryGetValue(cb, out _)) continue;
                if (mine != null && cb.sourceWeapon != mine) continue;
                float d = (cb.transform.position - here).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = cb; }
            }
            if (best != null)
            {
                Rigidbody rb = CannonAccess.BallRb(best);
                if (rb == null) rb = best.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Adds speed along the ball's facing. Example: over 2 at 0.25 per full adds
                    // 150 * 2 * 0.25 = 75.
                    rb.velocity += best.transform.forward * 150f * over * RocketLauncherConfig.CannonSpeedPerFull.Value;
                }
                // Example: over 2 at 1 per full triples the damage (×3).
                best.damage *= 1f + over * RocketLauncherConfig.CannonDamagePerFull.Value;
                // Example: over 2 at 0.15 per full gives ×1.3 scale, clamped only when
                // MaxSizeScale is positive.
                float scale = 1f + over * RocketLauncherConfig.CannonSizePerFull.Value;
                float cap = RocketLauncherConfig.CannonMaxSizeScale.Value;
                if (cap > 0f) scale = Mathf.Min(scale, cap);
                best.transform.localScale *= scale;
                // The TryGetValue check in the loop guarantees the ball has no entry, so Add
                // cannot hit an existing key. Example: over 2 at 0.05 per full gives a bonus of
                // 0.1.
                CannonAccess.Balls.Add(best, new CannonTag
                {
                    GravityBonus = Mathf.Min(RocketLauncherConfig.CannonMaxGravityBonus.Value,
                        over * RocketLauncherConfig.CannonGravityPerFull.Value),
                });
            }

            AudioSource aud = CannonAccess.Aud(__instance);
            if (aud != null)
            {
                // Volume rises and pitch falls with overcharge, clamped to 1 and 0.3. Example:
                // over 2 gives +0.2 volume and -0.1 pitch at the defaults.
                aud.volume = Mathf.Min(1f, aud.volume + over * RocketLauncherConfig.CannonShotVolumePerFull.Value);
                aud.pitch = Mathf.Max(0.3f, aud.pitch - over * RocketLauncherConfig.CannonShotPitchDropPerFull.Value);
            }
        }
    }

    // Heavier in the air: extra downward force every fixed update until it is launched
    [HarmonyPatch(typeof(Cannonball), "FixedUpdate")]
    internal static class Cannonball_FixedUpdate_Patch
    {
        private static void Postfix(Cannonball __instance)
        {
            // Untagged balls and those with no bonus keep the game's physics.
            if (!CannonAccess.Balls.TryGetValue(__instance, out CannonTag tag) || tag.GravityBonus <= 0f) return;
            // The extra weight applies only before the ball's launched flag is set.
            if (__instance.launched) return;
            Rigidbody rb = CannonAccess.BallRb(__instance);
            if (rb == null || rb.isKinematic) return;
            // ForceMode.Acceleration ignores mass, so the bonus is a pure fraction of the body's
            // gravity vector.
            rb.AddForce(PhysicsExtensions.GetGravityVector(rb) * tag.GravityBonus, ForceMode.Acceleration);
        }
    }

    internal class OilState
    {
        /// <summary>
        /// Arm position in full turns; it grows without limit while spraying.
        /// </summary>
        public float Ramp;
    }

    internal static class OilAccess
    {
        public static bool Applies(RocketLauncher rl) =>
            Plugin.Enabled.Value && RocketLauncherConfig.AffectFirestarter.Value && rl.variation == 2;

        public static readonly ConditionalWeakTable<RocketLauncher, OilState> States =
            new ConditionalWeakTable<RocketLauncher, OilState>();
        /// <summary>
        /// Pitch and volume first seen for each napalm AudioSource, stored as [pitch, volume], so
        /// the rise is always applied to the originals.
        /// </summary>
        public static readonly ConditionalWeakTable<AudioSource, float[]> SoundBase =
            new ConditionalWeakTable<AudioSource, float[]>();

        public static readonly AccessTools.FieldRef<RocketLauncher, bool> FiringNapalm =
            AccessTools.FieldRefAccess<RocketLauncher, bool>("firingNapalm");
        public static readonly AccessTools.FieldRef<RocketLauncher, Rigidbody> NapalmProjectile =
            AccessTools.FieldRefAccess<RocketLauncher, Rigidbody>("napalmProjectile");
        public static readonly AccessTools.FieldRef<RocketLauncher, AudioSource[]> NapalmSounds =
            AccessTools.FieldRefAccess<RocketLauncher, AudioSource[]>("napalmMuzzleFlashSounds");
        public static readonly AccessTools.FieldRef<RocketLauncher, Image> TimerMeter =
            AccessTools.FieldRefAccess<RocketLauncher, Image>("timerMeter");
        public static readonly AccessTools.FieldRef<RocketLauncher, RectTransform> TimerArm =
            AccessTools.FieldRefAccess<RocketLauncher, RectTransform>("timerArm");
    }

    // Before: keep the oil topped up. After: climb while spraying (never stopping),
    // fall back otherwise, move the meter and arm, and make the spray sound harsher.
    [HarmonyPatch(typeof(RocketLauncher), "Update")]
    internal static class RocketLauncher_Firestarter_Patch
    {
        private static void Prefix(RocketLauncher __instance)
        {
            // Runs before the game's Update, so the fuel check there sees a full tank on every
            // frame.
            if (!OilAccess.Applies(__instance) || !RocketLauncherConfig.InfiniteOil.Value) return;
            WeaponCharges wc = MonoSingleton<WeaponCharges>.Instance;
            if (wc != null) wc.rocketNapalmFuel = 1f;
        }

        private static void Postfix(RocketLauncher __instance)
        {
            if (!OilAccess.Applies(__instance)) return;
            OilState s = OilAccess.States.GetOrCreateValue(__instance);
            bool spraying = OilAccess.FiringNapalm(__instance);
            // Climbs linearly while firing and falls back toward 0 without overshooting. Example:
            // decay 0.5 brings a ramp of 2 back to 0 in 4 s.
            if (spraying) s.Ramp += RocketLauncherConfig.OilRampPerSecond.Value * Time.deltaTime;
            else s.Ramp = Mathf.MoveTowards(s.Ramp, 0f, RocketLauncherConfig.OilDecayPerSecond.Value * Time.deltaTime);

            // the meter fills and wraps with each full turn; the arm turns with the ramp
            Image meter = OilAccess.TimerMeter(__instance);
            if (meter != null)
                meter.fillAmount = s.Ramp <= 0f ? 0f : Mathf.Repeat(s.Ramp, 1f) < 0.001f ? 1f : Mathf.Repeat(s.Ramp, 1f);
            RectTransform arm = OilAccess.TimerArm(__instance);
            // Example: ramp 0.25 sets the arm to 270°; ramp 0 gives 360°, which looks the same as
            // 0°.
            if (arm != null) arm.localRotation = Quaternion.Euler(0f, 0f, 360f * (1f - s.Ramp));

            // harsher spray as the ramp climbs
            AudioSource[] napalm = OilAccess.NapalmSounds(__instance);
            // Sounds are adjusted only while spraying; otherwise they keep the last values set.
            if (napalm != null && spraying)
            {
                foreach (AudioSource a in napalm)
                {
                    if (a == null) continue;
                    if (!OilAccess.SoundBase.TryGetValue(a, out float[] baseSound))
                    {
                        baseSound = new[] { a.pitch, a.volume };
                        OilAccess.SoundBase.Add(a, baseSound);
                    }
                    // t eases from 0 toward 1. Example: ramp 1 gives t ≈ 0.632, so base pitch 1
                    // with rise 0.4 becomes about 1.25 and volume about ×1.25, clamped to 3 and 1.
                    float t = 1f - Mathf.Exp(-s.Ramp);
                    a.pitch = Mathf.Min(3f, baseSound[0] + t * RocketLauncherConfig.OilSoundPitchRise.Value);
                    a.volume = Mathf.Min(1f, baseSound[1] * (1f + t * RocketLauncherConfig.OilSoundVolumeRise.Value));
                }
            }
        }
    }
}

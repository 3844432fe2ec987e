/*
 * Changes the marksman revolver (variation 1). Its coin charge is held full, and holding alt fire
 * keeps throwing coins at a gap that shrinks the longer the button is held. Each thrown coin gets
 * a random sideways push that widens with hold time, and its coins are recorded when they start.
 * MarksmanState carries the hold time and countdown for each revolver, and MarksmanAccess holds
 * the weak tables and reflection handles that all the patches share. The Update postfix throws by
 * calling the game's own ThrowCoin, whose postfix then finds the new coin and pushes it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    internal static class MarksmanConfig
    {
        public static ConfigEntry<bool> AffectMarksman;
        public static ConfigEntry<bool> InfiniteCoins;
        public static ConfigEntry<bool> AutoThrow;
        public static ConfigEntry<float> StartInterval;
        public static ConfigEntry<float> MinInterval;
        public static ConfigEntry<float> SpeedUpRate;
        public static ConfigEntry<float> SpreadPerSecond;
        public static ConfigEntry<float> MaxSpread;
        public static ConfigEntry<bool> MergeCoins;
        public static ConfigEntry<float> MergeRadius;
        public static ConfigEntry<float> MergeMinAge;
        public static ConfigEntry<float> MergePitchPerDoubling;
        public static ConfigEntry<float> SizeScaleExponent;

        public static void Bind(ConfigFile cfg)
        {
            AffectMarksman = cfg.Bind("Revolver - Marksman", "AffectMarksman", true,
                "Apply the changes to the marksman revolver (variation 1).");
            InfiniteCoins = cfg.Bind("Revolver - Marksman", "InfiniteCoins", true,
                "Coins never run out.");
            AutoThrow = cfg.Bind("Revolver - Marksman", "AutoThrow", true,
                "Keep throwing coins while alt fire is held.");
            StartInterval = cfg.Bind("Revolver - Marksman", "StartInterval", 0.35f,
                "Seconds between coins when you first start holding alt fire.");
            MinInterval = cfg.Bind("Revolver - Marksman", "MinInterval", 0.04f,
                "The shortest the gap between coins can get.");
            SpeedUpRate = cfg.Bind("Revolver - Marksman", "SpeedUpRate", 0.5f,
                "How quickly the gap shrinks toward MinInterval the longer you hold (higher = sooner).");
            SpreadPerSecond = cfg.Bind("Revolver - Marksman", "SpreadPerSecond", 6f,
                "Degrees of throw spread added for each second held.");
            MaxSpread = cfg.Bind("Revolver - Marksman", "MaxSpread", 12f,
                "Largest throw spread in degrees.");
            MergeCoins = cfg.Bind("Revolver - Marksman", "MergeCoins", true,
                "Coins that touch combine into one bigger coin.");
            MergeRadius = cfg.Bind("Revolver - Marksman", "MergeRadius", 0.8f,
                "How close two coins must be to merge (scaled up for bigger coins).");
            MergeMinAge = cfg.Bind("Revolver - Marksman", "MergeMinAge", 0.12f,
                "Seconds a coin must be airborne before it can merge, so freshly thrown coins don't merge at your hand.");
            MergePitchPerDoubling = cfg.Bind("Revolver - Marksman", "MergePitchPerDoubling", 0.15f,
                "Merge sound rises by this much pitch each time the merged size doubles.");
            SizeScaleExponent = cfg.Bind("Revolver - Marksman", "SizeScaleExponent", 1f,
                "How a merged coin's size turns into visual scale: scale = size ^ this. 1 = scale equals its multiplier (a x5 coin is 5x as wide), 0.5 = square root, 0.33 = cube root.");
        }
    }

    /// <summary>
    /// Per-revolver hold state. Held counts the seconds alt fire has been held and drives both the
    /// interval and the spread. Timer counts down to the next automatic throw. Both reset to zero
    /// on release.
    /// </summary>
    internal class MarksmanState
    {
        public float Held;
        public float Timer;
    }

    internal static class MarksmanAccess
    {
        /// <summary>
        /// Weak tables key state on the game objects, so entries go away with a collected revolver
        /// or coin and need no explicit cleanup.
        /// </summary>
        public static readonly ConditionalWeakTable<Revolver, MarksmanState> States =
            new ConditionalWeakTable<Revolver, MarksmanState>();
        /// <summary>
        /// Marks coins already claimed by the ThrowCoin postfix, so a later throw never picks up
        /// and pushes the same coin twice.
        /// </summary>
        public static readonly ConditionalWeakTable<Coin, object> Seen =
            new ConditionalWeakTable<Coin, object>();

        // Time at which each tracked coin started.
        public static readonly ConditionalWeakTable<Coin, object> Age =
            new ConditionalWeakTable<Coin, object>();
        /// <summary>
        /// A plain list, so unlike the weak tables it keeps its entries until they are removed.
        /// </summary>
        public static readonly List<Coin> Tracked = new List<Coin>();

        /// <summary>
        /// Field refs read the private wid and wc fields. The first gives the weapon delay checked
        /// before an auto-throw, and the second holds the coin charge.
        /// </summary>
        public static readonly AccessTools.FieldRef<Revolver, WeaponIdentifier> Wid =
            AccessTools.FieldRefAccess<Revolver, WeaponIdentifier>("wid");
        public static readonly AccessTools.FieldRef<Revolver, WeaponCharges> Wc =
            AccessTools.FieldRefAccess<Revolver, WeaponCharges>("wc");
        /// <summary>
        /// Handle for invoking the game's own coin throw, so an auto-throw goes through the normal
        /// throw path and its Harmony patches.
        /// </summary>
        public static readonly MethodInfo ThrowCoin =
            AccessTools.Method(typeof(Revolver), "ThrowCoin");

        /// <summary>
        /// Needs the master switch, the marksman toggle and gun variation 1 all true. Every patch
        /// in this file checks it first.
        /// </summary>
        public static bool Applies(Revolver r)
        {
            return Plugin.Enabled.Value && MarksmanConfig.AffectMarksman.Value && r.gunVariation == 1;
        }

        /// <summary>
        /// Maps a coin back to the revolver that threw it. Returns null when the coin has no source
        /// weapon, that weapon has no Revolver, or the revolver isn't an affected marksman.
        /// </summary>
        public static Revolver MarksmanOf(Coin c)
        {
            if (c == null || c.sourceWeapon == null) return null;
            Revolver r = c.sourceWeapon.GetComponent<Revolver>();
            return r != null && Applies(r) ? r : null;
        }
    }

    [HarmonyPatch(typeof(Revolver), "Update")]
    internal static class Revolver_Marksman_Patch
    {
        // Keep the coin charge full so coins never run out.
        static void Prefix(Revolver __instance)
        {
            // Runs before the original Update every frame, so the game sees this charge when it
            // decides whether a coin can be thrown.
            if (!MarksmanAccess.Applies(__instance) || !MarksmanConfig.InfiniteCoins.Value) return;
            WeaponCharges wc = MarksmanAccess.Wc(__instance);
            if (wc != null) wc.rev1charge = 400f;
        }

        static void Postfix(Revolver __instance)
        {
            if (!MarksmanAccess.Applies(__instance) || !MarksmanConfig.AutoThrow.Value) return;

            MarksmanState s = MarksmanAccess.States.GetOrCreateValue(__instance);
            InputManager inp = MonoSingleton<InputManager>.Instance;

            // Releasing alt fire, or having no input manager, ends a hold. Zeroing Held restarts
            // both the interval ramp and the spread.
            if (inp == null || !inp.InputSource.Fire2.IsPressed)
            {
                s.Held = 0f;
                s.Timer = 0f;
                return;
            }

            s.Held += Time.deltaTime;
            s.Timer -= Time.deltaTime;

            // The gap eases from StartInterval to MinInterval exponentially. With the defaults
            // after 2 s held: progress = 1 - e^(-1) ≈ 0.632, so interval = 0.35 + (0.04 - 0.35) ×
            // 0.632 ≈ 0.154 s.
            float progress = 1f - Mathf.Exp(-s.Held * MarksmanConfig.SpeedUpRate.Value);
            float interval = Mathf.Lerp(MarksmanConfig.StartInterval.Value, MarksmanConfig.MinInterval.Value, progress);

            // The game throws the first coin itself on the press; start the timer from it.
            if (inp.InputSource.Fire2.WasPerformedThisFrame)
            {
                // Returning here keeps the auto-throw from adding a second coin on the same frame
                // as the game's own.
                s.Timer = interval;
                return;
            }

            // Each gate below returns without resetting Timer. Once a throw is due, it happens on
            // the first frame that all conditions clear.
            if (s.Timer > 0f) return;
            if (inp.PerformingCheatMenuCombo()) return;
            if (GameStateManager.Instance.PlayerInputLocked) return;
            if (__instance.gc == null || !__instance.gc.activated) return;

            // Wait until the weapon's delay has run out.
            WeaponIdentifier wid = MarksmanAccess.Wid(__instance);
            // A nonzero delay holds the throw back, and a missing identifier doesn't block it.
            if (wid != null && wid.delay != 0f) return;

            s.Timer = interval;
            // Timer is set before the invoke so the next throw is one interval away. The invoke
            // runs the patched ThrowCoin, so the spread postfix applies to auto-thrown coins too.
            MarksmanAccess.ThrowCoin.Invoke(__instance, null);
        }
    }

    [HarmonyPatch(typeof(Revolver), "ThrowCoin")]
    internal static class Revolver_ThrowCoin_Patch
    {
        static void Postfix(Revolver __instance)
        {
            if (!MarksmanAccess.Applies(__instance)) return;
            MarksmanState s = MarksmanAccess.States.GetOrCreateValue(__instance);

            // Spread grows linearly with hold time and is capped. With the defaults, 1 s held
            // gives 6° and 2 s or more gives the 12° cap. A fresh press, with Held at zero, gives
            // none.
            float spread = Mathf.Min(MarksmanConfig.MaxSpread.Value,
                                     s.Held * MarksmanConfig.SpreadPerSecond.Value);

            Camera cam = Camera.main;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;

            // The coin just thrown is the unclaimed coin from this weapon closest to the camera.
            Coin spawned = null;
            float best = float.MaxValue;
            // The throw doesn't hand back its coin. It is found by scanning every Coin in the
            // scene and picking the nearest unshot, unclaimed one from the current weapon.
            foreach (Coin c in UnityEngine.Object.FindObjectsOfType<Coin>())
            {
                if (c == null || c.shot || MarksmanAccess.Seen.TryGetValue(c, out _)) continue;
                if (c.sourceWeapon != __instance.gc.currentWeapon) continue;
                float d = (c.transform.position - camPos).sqrMagnitude;
                if (d < best) { best = d; spawned = c; }
            }
            if (spawned == null) return;

            // The coin is claimed here even when no push follows. The TryGetValue check above
            // keeps Add from meeting a key that is already present.
            MarksmanAccess.Seen.Add(spawned, null);

            // Push the coin sideways by a random amount within the spread.
            if (spread > 0f && cam != null && spawned.rb != null)
            {
                // The offset is a random point in the unit disc scaled by tan(spread) × 20,
                // applied as an instant velocity change along the camera's right and up axes. At
                // 12° its length is at most about 0.213 × 20 ≈ 4.25.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * Mathf.Tan(spread * Mathf.Deg2Rad) * 20f;
                spawned.rb.AddForce(cam.transform.right * offset.x + cam.transform.up * offset.y, ForceMode.VelocityChange);
            }
        }
    }

    [HarmonyPatch(typeof(Coin), "Start")]
    internal static class Coin_Start_Patch
    {
        public static void Postfix(Coin __instance)
        {
            if (MarksmanAccess.MarksmanOf(__instance) == null) return;
            MarksmanAccess.Tracked.Add(__instance);
            // ConditionalWeakTable.Add throws on a key already present, so any earlier entry is
            // removed first. The start time is stored boxed.
            MarksmanAccess.Age.Remove(__instance);
            MarksmanAccess.Age.Add(__instance, Time.time);
        }
    }
}

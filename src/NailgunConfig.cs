/*
 * Declares and binds the BepInEx config entries for the three nailgun variations, and binds the
 * railcannon entries through the same call. The fields stay null until Bind runs, so reading any
 * .Value before then throws.
 */
using BepInEx.Configuration;

namespace Overshoot
{
    internal static class NailgunConfig
    {
        // Magnet (variation 1)
        public static ConfigEntry<bool> AffectMagnet;
        /// <summary>
        /// Besides setting the autofire cooldown, this scales the burst window max(0.25, 3 ×
        /// interval); at 0.05 that product is 0.15, so the 0.25 floor wins and shots up to 0.25s
        /// apart continue one burst.
        /// </summary>
        public static ConfigEntry<float> MagnetInterval;
        /// <summary>
        /// Only held-button shots from the Update postfix depend on this; the first press still
        /// fires through vanilla.
        /// </summary>
        public static ConfigEntry<bool> AutoFire;
        /// <summary>
        /// When on, naiMagnetCharge is reset to 3 at the start of every Update.
        /// </summary>
        public static ConfigEntry<bool> InfiniteMagnets;
        public static ConfigEntry<float> BurstPitchPerShot;
        /// <summary>
        /// Applied to the saved original volume on each shot with BurstCount above 0, so it never
        /// compounds.
        /// </summary>
        public static ConfigEntry<float> BurstVolumeScale;

        // Overheat (variation 0)
        public static ConfigEntry<bool> AffectOverheatNails;
        /// <summary>
        /// This is a total: the Shoot postfix spawns NailMultiplier − 1 extra nails, so 1 or less
        /// adds none.
        /// </summary>
        public static ConfigEntry<int> NailMultiplier;
        /// <summary>
        /// Clamped to 1 when it is applied to the extra flash's AudioSource.
        /// </summary>
        public static ConfigEntry<float> NailExtraSoundVolume;
        public static ConfigEntry<bool> AffectOverheatSaw;
        /// <summary>
        /// Also a total: 5 gives four saws from the coroutine after the game's own one.
        /// </summary>
        public static ConfigEntry<int> SawBurstCount;
        /// <summary>
        /// Each wait is floored at 0.01 seconds, so 0 or a negative value cannot fire the saws all
        /// at once.
        /// </summary>
        public static ConfigEntry<float> SawBurstDelay;
        /// <summary>
        /// The extra saw numbered i gets base pitch + i × step; with 0.08 the fourth extra saw
        /// gains 0.32, and pitch is capped at 2.5.
        /// </summary>
        public static ConfigEntry<float> SawBurstPitchPerSaw;

        // Jumpstart (variation 2)
        public static ConfigEntry<bool> AffectJumpstart;
        /// <summary>
        /// The patch adds (multiplier − 1) × deltaTime, floored at 0, so 3 adds 2 × dt each frame
        /// and values at or below 1 add nothing; charge is capped at 5.
        /// </summary>
        public static ConfigEntry<float> ZapChargeMultiplier;
        /// <summary>
        /// The vanilla plug counts as one, so 25 spawns 24 extras.
        /// </summary>
        public static ConfigEntry<int> PlugCount;
        /// <summary>
        /// Scales a random point inside the unit circle, whose x and y are used as degrees of
        /// rotation; 0 or less skips the scatter.
        /// </summary>
        public static ConfigEntry<float> PlugSpread;
        /// <summary>
        /// Multiplies the volume of each extra plug's AudioSource; the vanilla plug keeps its
        /// volume.
        /// </summary>
        public static ConfigEntry<float> ExtraPlugVolume;

        public static void Bind(ConfigFile cfg)
        {
            // Railcannon entries are bound here as well, so this call also fills RailcannonConfig.
            RailcannonConfig.Bind(cfg);

            AffectMagnet = cfg.Bind("Nailgun - Magnet (Blue)", "AffectMagnet", true,
                "Apply the changes to the blue (magnet) nailgun and sawblade launcher.");
            MagnetInterval = cfg.Bind("Nailgun - Magnet (Blue)", "MagnetInterval", 0.05f,
                "Seconds between magnet shots.");
            AutoFire = cfg.Bind("Nailgun - Magnet (Blue)", "AutoFire", true,
                "Keep firing magnets while alt fire is held.");
            InfiniteMagnets = cfg.Bind("Nailgun - Magnet (Blue)", "InfiniteMagnets", true,
                "Magnets never run out.");
            // From base pitch 1 at 0.03 per shot, the 2x cap is reached on the 35th shot of a burst
            // (the first plays at base pitch).
            BurstPitchPerShot = cfg.Bind("Nailgun - Magnet (Blue)", "BurstPitchPerShot", 0.03f,
                "Magnet shot sound rises by this much pitch for each shot in a continuous burst (capped at 2x).");
            BurstVolumeScale = cfg.Bind("Nailgun - Magnet (Blue)", "BurstVolumeScale", 0.6f,
                "Volume multiplier for shots after the first in a burst, so rapid fire doesn't stack into a roar.");

            // Applies only to the non-alt gun; AffectOverheatSaw covers the altVersion gun of the
            // same variation.
            AffectOverheatNails = cfg.Bind("Nailgun - Overheat (Red)", "AffectOverheatNails", true,
                "Nailgun overheat (red, variation 0): fire more nails per shot while overheated.");
            NailMultiplier = cfg.Bind("Nailgun - Overheat (Red)", "NailMultiplier", 5,
                "Nails per overheat shot (the game normally fires 1).");
            NailExtraSoundVolume = cfg.Bind("Nailgun - Overheat (Red)", "NailExtraSoundVolume", 0.45f,
                "Volume of an extra, deeper muzzle blast layered on each multi-nail shot (0 = off).");
            AffectOverheatSaw = cfg.Bind("Nailgun - Overheat (Red)", "AffectOverheatSaw", true,
                "Sawblade launcher overheat alt fire (variation 0): at max heat, fire a burst of saws.");
            SawBurstCount = cfg.Bind("Nailgun - Overheat (Red)", "SawBurstCount", 5,
                "Total saws in the burst (the first is the game's own shot).");
            SawBurstDelay = cfg.Bind("Nailgun - Overheat (Red)", "SawBurstDelay", 0.2f,
                "Seconds between saws in the burst. They fire automatically; the burst costs one heatsink like a normal alt fire.");
            SawBurstPitchPerSaw = cfg.Bind("Nailgun - Overheat (Red)", "SawBurstPitchPerSaw", 0.08f,
                "Launch sound rises by this much pitch for each saw in the burst.");

            AffectJumpstart = cfg.Bind("Nailgun - Jumpstart (Green)", "AffectJumpstart", true,
                "Green (variation 2) nailgun / sawblade launcher alt fire: multi-plug, faster charge.");
            // Only plugs that are attached and tagged by the jumpstart patch gain the extra
            // charge.
            ZapChargeMultiplier = cfg.Bind("Nailgun - Jumpstart (Green)", "ZapChargeMultiplier", 3f,
                "How much faster an attached plug charges.");
            PlugCount = cfg.Bind("Nailgun - Jumpstart (Green)", "PlugCount", 25,
                "Plugs fired per alt fire (the game fires 1).");
            PlugSpread = cfg.Bind("Nailgun - Jumpstart (Green)", "PlugSpread", 30f,
                "Cone angle (degrees) the extra plugs are scattered in. The first plug flies true.");
            ExtraPlugVolume = cfg.Bind("Nailgun - Jumpstart (Green)", "ExtraPlugVolume", 0.3f,
                "Volume multiplier for the extra plugs' own sounds, so 25 plugs don't stack into noise.");
        }
    }
}

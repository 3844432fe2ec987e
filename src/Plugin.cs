/*
 * Entry point for the mod. Awake binds every setting, hands the config file to the per-weapon
 * config classes, then applies all Harmony patches in the assembly. The patches read each entry's
 * Value every time they run, so binding must finish before PatchAll, and config changes take
 * effect on the next read.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Overshoot
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.peldaria.overshoot";
        public const string PluginName = "Overshoot";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Shared logger, set in Awake before any patch can log through it.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> CheaterMode;
        internal static ConfigEntry<bool> AffectPiercer;
        internal static ConfigEntry<bool> AffectSharpshooter;
        internal static ConfigEntry<float> GrowthPerSecond;
        internal static ConfigEntry<float> AccelerationPerSecond;
        internal static ConfigEntry<float> MaxOvercharge;
        internal static ConfigEntry<float> DamagePerHundred;
        internal static ConfigEntry<float> ForcePerHundred;
        internal static ConfigEntry<float> ExtraRicochetsPerHundred;
        internal static ConfigEntry<float> VisualScaleCap;
        internal static ConfigEntry<float> FadeStartCharge;
        internal static ConfigEntry<float> FadeEndCharge;
        internal static ConfigEntry<float> FadeMinOpacity;
        internal static ConfigEntry<float> SpinPerHundred;
        internal static ConfigEntry<float> MaxDebrisScale;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch.");

            // When left false, the StatsManager patch sets majorUsed after each
            // StatsManager.Awake. Setting it true skips that.
            CheaterMode = Config.Bind("General", "toopid wimp cheater mode", false, "fuckin wimp!");

            AffectPiercer = Config.Bind("Revolver - Piercer and Sharpshooter", "AffectPiercer", true,
                "Apply to the Piercer Revolver (variation 0).");
            AffectSharpshooter = Config.Bind("Revolver - Piercer and Sharpshooter", "AffectSharpshooter", true,
                "Apply to the Sharpshooter (variation 2, the twirl charge).");

            GrowthPerSecond = Config.Bind("Revolver - Piercer and Sharpshooter", "GrowthPerSecond", 100f,
                "Overcharge gained per second while holding alt fire at full charge (100 = one extra full charge).");
            // Rate = GrowthPerSecond + AccelerationPerSecond × seconds held. With the defaults,
            // overcharge after t seconds is about 100t + 20t², so 120 at 1 s and 280 at 2 s.
            AccelerationPerSecond = Config.Bind("Revolver - Piercer and Sharpshooter", "AccelerationPerSecond", 40f,
                "Extra growth rate added for every second you stay overcharging, so it snowballs. 0 = linear.");
            // Only a positive value is enforced, as a clamp after each frame's growth.
            MaxOvercharge = Config.Bind("Revolver - Piercer and Sharpshooter", "MaxOvercharge", 0f,
                "Upper limit for overcharge. 0 or less = no limit (keeps growing forever).");

            // Beam damage is multiplied by 1 + overcharge/100 × this, so 250 overcharge at the
            // default gives ×3.5.
            DamagePerHundred = Config.Bind("Revolver - Piercer and Sharpshooter", "DamagePerHundred", 1f,
                "Damage multiplier gained per 100 overcharge. 1 means +100% damage per 100 overcharge.");
            ForcePerHundred = Config.Bind("Revolver - Piercer and Sharpshooter", "ForcePerHundred", 1f,
                "Bullet force multiplier gained per 100 overcharge.");
            ExtraRicochetsPerHundred = Config.Bind("Revolver - Piercer and Sharpshooter", "ExtraRicochetsPerHundred", 1f,
                "Extra ricochets per 100 overcharge (Sharpshooter only).");

            // Unclamped, the Piercer's effect scale is total charge × 0.02: 2 at full charge and 6
            // with 200 overcharge.
            VisualScaleCap = Config.Bind("Revolver - Piercer and Sharpshooter", "VisualScaleCap", 0f,
                "Max size multiplier of the charge effect on the gun. 0 or less = no cap (keeps scaling forever).");

            FadeStartCharge = Config.Bind("Revolver - Piercer and Sharpshooter", "FadeStartCharge", 500f,
                "Total charge (100 + overcharge) at which the charge effect starts to become see-through.");
            // Kept at least one above FadeStartCharge when used, so the fade ramp never divides by
            // zero.
            FadeEndCharge = Config.Bind("Revolver - Piercer and Sharpshooter", "FadeEndCharge", 1000f,
                "Total charge at which the charge effect reaches FadeMinOpacity. It stays there beyond this.");
            FadeMinOpacity = Config.Bind("Revolver - Piercer and Sharpshooter", "FadeMinOpacity", 0.8f,
                "Lowest opacity of the charge effect (0.8 = 80%).");

            SpinPerHundred = Config.Bind("Revolver - Piercer and Sharpshooter", "SpinDegreesPerSecondPerHundred", 1500f,
                "Extra spin speed (degrees/second) added to the Sharpshooter's twirl for every 100 overcharge. Not capped.");

            // Debris size is capped at base super shot damage × this, and debris count at three
            // times that, rounded. No cap applies until a super shot has recorded its base.
            MaxDebrisScale = Config.Bind("Revolver - Piercer and Sharpshooter", "MaxDebrisScale", 3f,
                "Revolver beam debris (size and count) never exceeds this multiple of the unmodified super shot's value. 0 or less = no limit.");

            // Each weapon class binds its own section on this same config file.
            ShotgunConfig.Bind(Config);
            NailgunConfig.Bind(Config);
            RailcannonConfig.Bind(Config);
            RocketLauncherConfig.Bind(Config);
            MarksmanConfig.Bind(Config);

            // Runs last, so every ConfigEntry above exists before any patched method can read it.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }
    }
}

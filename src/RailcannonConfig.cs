/*
 * Declares and binds the railcannon zoom settings read by the railcannon Update postfix.
 */
using BepInEx.Configuration;

namespace Overshoot
{
    internal static class RailcannonConfig
    {
        public static ConfigEntry<bool> AffectRailcannon;
        public static ConfigEntry<float> ZoomRate;
        public static ConfigEntry<float> MinFov;

        public static void Bind(ConfigFile cfg)
        {
            AffectRailcannon = cfg.Bind("Railcannon", "AffectRailcannon", true,
                "Endless zoom while holding alt fire (all railcannon variations).");
            // With rate 3, one second held gives defaultFov × 0.5 × e^-3, about 0.025 ×
            // defaultFov.
            ZoomRate = cfg.Bind("Railcannon", "ZoomRate", 3f,
                "How fast the zoom keeps closing. FOV shrinks by e^(-rate * seconds held) after the " +
                "normal half-FOV zoom (3 = roughly 2x tighter every 0.23s).");
            // The default of 0 leaves the postfix's 0.01 floor as the effective limit.
            MinFov = cfg.Bind("Railcannon", "MinFov", 0f,
                "Floor for the zoomed FOV in degrees. Values below 0.01 are treated as 0.01, since " +
                "Unity can't use an FOV of 0.");
        }
    }
}

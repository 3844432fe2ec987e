/*
 * Runs after each StatsManager.Awake and, while CheaterMode is off, sets majorUsed on the current
 * instance.
 */
using HarmonyLib;

namespace Overshoot
{
    [HarmonyPatch(typeof(StatsManager), "Awake")]
    internal static class StatsManager_Awake_CheaterMode_Patch
    {
        private static void Postfix()
        {
            if (!Plugin.CheaterMode.Value)
            {
                var sm = StatsManager.Instance;
                if (sm != null) sm.majorUsed = true;
            }
        }
    }
}

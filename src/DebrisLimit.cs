using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    // Tracks the beam whose hits are being executed, so the debris spawned
    // from those hits can be limited.
    internal static class DebrisLimit
    {
        /// <summary>
        /// Non-null only between the ExecuteHits prefix and finalizer, so gibs from anything else
        /// pass untouched.
        /// </summary>
        public static RevolverBeam Current;

        // The unmodified super shot damage of each revolver variation, read from
        // the super shot prefab on every super shot. The limit is a multiple of it.
        public static readonly Dictionary<int, float> BaseDamage = new Dictionary<int, float>();
    }

    [HarmonyPatch(typeof(RevolverBeam), "ExecuteHits")]
    internal static class RevolverBeam_ExecuteHits_Patch
    {
        static void Prefix(RevolverBeam __instance)
        {
            DebrisLimit.Current = __instance;
        }

        /// <summary>
        /// Runs even when ExecuteHits throws, so Current never stays set; returning __exception
        /// passes it on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            DebrisLimit.Current = null;
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class SceneHelper_CreateEnviroGibs_Patch
    {
        /// <summary>
        /// Patches every CreateEnviroGibs overload that takes a float.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(SceneHelper)))
            {
                if (m.Name != "CreateEnviroGibs") continue;
                foreach (var p in m.GetParameters())
                {
                    if (p.ParameterType == typeof(float)) { yield return m; break; }
                }
            }
        }

        /// <summary>
        /// Writes to __args change the arguments the original receives.
        /// </summary>
        static void Prefix(object[] __args, MethodBase __originalMethod)
        {
            float maxScale = Plugin.MaxDebrisScale.Value;
            RevolverBeam beam = DebrisLimit.Current;
            if (maxScale <= 0f || beam == null) return;

            // Only touch revolver beams.
            if (beam.beamType != RevolverBeam.BeamType.Revolver) return;

            // Limit relative to the unmodified super shot damage of this gun variation.
            // No limit until a super shot of this variation has recorded its base damage.
            if (!DebrisLimit.BaseDamage.TryGetValue(beam.gunVariation, out float baseDamage) || baseDamage <= 0f) return;
            float limit = baseDamage * maxScale;

            int maxCount = Mathf.RoundToInt(3f * limit);

            var ps = __originalMethod.GetParameters();
            bool seenFloat = false;
            bool seenInt = false;
            // Only the first float (size) and the first int (count) are clamped; later parameters
            // are left alone.
            for (int i = 0; i < ps.Length; i++)
            {
                if (!seenFloat && ps[i].ParameterType == typeof(float))
                {
                    seenFloat = true;
                    if ((float)__args[i] > limit) __args[i] = limit;
                }
                else if (!seenInt && ps[i].ParameterType == typeof(int))
                {
                    seenInt = true;
                    if ((int)__args[i] > maxCount) __args[i] = maxCount;
                }
            }
        }
    }
}

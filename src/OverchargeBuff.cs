using System.Runtime.CompilerServices;
using UnityEngine;

namespace Overshoot
{
    /// <summary>
    /// Seen.Add throws on an existing key, so MarkProcessed must only follow a false IsProcessed.
    /// </summary>
    internal static class BeamTracker
    {
        // Keyed weakly so dead beams drop out on their own.
        static readonly ConditionalWeakTable<RevolverBeam, object> Seen =
            new ConditionalWeakTable<RevolverBeam, object>();

        public static bool IsProcessed(RevolverBeam b)
        {
            return Seen.TryGetValue(b, out _);
        }

        public static void MarkProcessed(RevolverBeam b)
        {
            Seen.Add(b, new object());
        }
    }

    internal static class BeamBuff
    {
        public static void Apply(RevolverBeam beam, Revolver gun, float over)
        {
            // Over 150 gives factor 1.5, so damage x2.5 with the default DamagePerHundred.
            float factor = over / 100f;

            // Damage: every 100 overcharge adds +DamagePerHundred (default 1) to the multiplier.
            float dmgMul = 1f + factor * Plugin.DamagePerHundred.Value;
            beam.damage *= dmgMul;
            // A zero override stays zero.
            if (beam.enemyDamageOverride != 0f)
                beam.enemyDamageOverride *= dmgMul;

            // Force grows the same way with ForcePerHundred.
            float forceMul = 1f + factor * Plugin.ForcePerHundred.Value;
            // Rounded to an int: force 100 at factor 1.5 becomes 250.
            beam.bulletForce = Mathf.RoundToInt(beam.bulletForce * forceMul);

            // Sharpshooter ricochet bonus stacks on top of its variation default.
            if (gun.gunVariation == 2)
            {
                // Floored: under 100 overcharge adds none and 150 adds one with the default.
                int extraRic = Mathf.FloorToInt(factor * Plugin.ExtraRicochetsPerHundred.Value);
                if (extraRic > 0) beam.ricochetAmount += extraRic;
            }

            Plugin.Log.LogInfo("Overshoot shot: +" + over.ToString("F0") +
                " overcharge -> damage x" + dmgMul.ToString("F2") +
                ", force x" + forceMul.ToString("F2"));
        }
    }
}

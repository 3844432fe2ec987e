/*
 * Once per frame, after the game's coin update, this prunes the shared list of tracked coins in
 * place and pairs nearby coins for merging. Postfix has a frame-count guard because the patch runs
 * once for every Coin's Update. Merge clones the marksman revolver's coin template at the pair's
 * midpoint, gives the clone the combined power, ricochets and scale, relaunches it and plays a
 * repitched hit sound. Retire then takes both source coins out of play. Pairing is greedy, so each
 * coin joins at most one merge per pass. The new coin is registered in MarksmanAccess.Seen, not in
 * the list being walked.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    /*
     * MERGE COINS
     * After the game's own coin update each frame, look back at the coins the game is tracking,
     * drop any that have been shot or removed, and walk the rest two at a time: two coins
     * merge when they are both older than MergeMinAge and within MergeRadius of each other.
     * The survivor is power = max(small.power / small.size, big.power / big.size) * size
     * where size = scale ^ (1 / SizeScaleExponent), with a bigger scale and a higher-pitched hit sound.
     */

    [HarmonyPatch(typeof(Coin), "Update")]
    internal static class Coin_Update_Merge_Patch
    {
        /// <summary>
        /// Frame of the last pass; -1 lets the very first frame run.
        /// </summary>
        private static int lastFrame = -1;

        private static float Exponent() => Mathf.Max(0.05f, MarksmanConfig.SizeScaleExponent.Value);

        /// <summary>
        /// Converts a coin's scale back into a count of base coins by undoing Merge's scale = base
        /// * total^exponent.
        /// </summary>
        private static float SizeOf(Coin c, float baseScaleX)
        {
            // The tiny floor on the template scale stops a division by zero.
            float ratio = c.transform.localScale.x / Mathf.Max(0.0001f, baseScaleX);
            // Example: base 1, coin scale 2, exponent 0.5 gives 2^(1/0.5) = 4 coins. Anything
            // smaller than the template still counts as one coin.
            return Mathf.Max(1f, Mathf.Pow(ratio, 1f / Exponent()));
        }

        /// <summary>
        /// Seconds since the timestamp stored for the coin. A coin with no entry reads as age 0, so
        /// it fails any positive MergeMinAge.
        /// </summary>
        private static float AgeOf(Coin c) =>
            MarksmanAccess.Age.TryGetValue(c, out object t) ? Time.time - (float)t : 0f;

        private static void Postfix()
        {
            // Skips the pass when the plugin or merging is disabled in config.
            if (!Plugin.Enabled.Value || !MarksmanConfig.MergeCoins.Value) return;
            // Every live coin triggers this postfix, so only the first call in a frame does the
            // work.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            List<Coin> live = MarksmanAccess.Tracked;
            // Walks backwards so RemoveAt does not shift coins that are still unvisited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Coin c = live[i];
                if (c == null || c.shot || !c.gameObject.activeInHierarchy) live.RemoveAt(i);
            }
            if (live.Count < 2) return;
            // Coins already merged this pass; both members of a pair are marked so neither merges
            // twice.
            HashSet<Coin> used = new HashSet<Coin>();
            for (int i = 0; i < live.Count; i++)
            {
                Coin small = live[i];
                if (used.Contains(small) || AgeOf(small) < MarksmanConfig.MergeMinAge.Value) continue;
                Revolver rev = MarksmanAccess.MarksmanOf(small);
                // Size and scale are measured against this revolver's coin template, so a coin
                // without one cannot merge.
                if (rev == null || rev.coin == null) continue;
                float baseScale = rev.coin.transform.localScale.x;
                // Starting at i + 1 checks each pair once, and the break ends the search as soon
                // as the small coin has merged.
                for (int j = i + 1; j < live.Count; j++)
                {
                    Coin big = live[j];
                    if (used.Contains(big) || AgeOf(big) < MarksmanConfig.MergeMinAge.Value) continue;
                    // MergeRadius is a diameter relative to the coins' average size
                    float radius = MarksmanConfig.MergeRadius.Value * 0.5f
                                   * (small.transform.localScale.x + big.transform.localScale.x)
                                   / Mathf.Max(0.0001f, baseScale);
                    // Squared distances avoid a square root. Example: MergeRadius 1 with both
                    // coins at base scale gives radius 1.
                    if ((small.transform.position - big.transform.position).sqrMagnitude > radius * radius) continue;
                    used.Add(small);
                    used.Add(big);
                    Merge(small, big, rev);
                    break;
                }
            }
        }

        private static Coin Merge(Coin a, Coin b, Revolver rev)
        {
            GameObject template = rev.coin;
            float baseScale = template.transform.localScale.x;
            // The sizes are counts of base coins, so total is the merged coin's count. Two fresh
            // coins make total 2.
            float sa = SizeOf(a, baseScale);
            float sb = SizeOf(b, baseScale);
            float total = sa + sb;

            // survivor power = max(power / size) * total size
            float power = Mathf.Max(a.power / sa, b.power / sb);

            // Worked example: sizes 1 and 1 with power 2 and 4 give max(2, 4) = 4 per unit and
            // final power 4 * 2 = 8.
            Vector3 mid = (a.transform.position + b.transform.position) * 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(template, mid, Quaternion.identity);
            Coin c = go.GetComponent<Coin>();
            c.sourceWeapon = a.sourceWeapon;
            c.power = power * total;
            // Ricochet counts add up, so the merged coin keeps both coins' history.
            c.ricochets = a.ricochets + b.ricochets;
            // Scale grows as total^exponent, the inverse of SizeOf. With exponent 0.5, total 4
            // doubles the template scale.
            go.transform.localScale = template.transform.localScale * Mathf.Pow(total, Exponent());
            go.name = "MergedCoin x" + total.ToString("0.#");
            MarksmanAccess.Seen.Add(c, null);
            // Falls back to GetComponent when the coin's rb field is not set yet.
            Rigidbody rb = c.rb != null ? c.rb : go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Zeroing the velocity first makes every merged coin start from rest. It then gets
                // a 25 unit/s upward kick and falls under custom gravity set to the world
                // gravity's magnitude.
                rb.isKinematic = false;
                rb.velocity = Vector3.zero;
                rb.SetCustomGravity(Vector3.down * Physics.gravity.magnitude);
                rb.SetCustomGravityMode(true);
                rb.AddForce(Vector3.up * 25f, ForceMode.VelocityChange);
            }
            if (a.coinHitSound != null)
            {
                GameObject fx = UnityEngine.Object.Instantiate(a.coinHitSound, mid, Quaternion.identity);
                // Total is at least 2, so Log2 is at least 1. Example: total 2 with 0.2 per
                // doubling gives pitch 1.2, and pitch is capped at 3.
                float pitch = Mathf.Min(3f, 1f + Mathf.Log(total, 2f) * MarksmanConfig.MergePitchPerDoubling.Value);
                foreach (AudioSource src in fx.GetComponents<AudioSource>())
                {
                    src.pitch = pitch;
                    src.Play();
                }
            }
            Retire(a);
            Retire(b);
            return c;
        }

        /// <summary>
        /// Takes a source coin out of tracking and deactivates it. A new CoinCollector object
        /// receives the coin's game object, and the coin's pending GetDeleted invoke is cancelled.
        /// </summary>
        private static void Retire(Coin c)
        {
            c.UntrackCoin();
            c.gameObject.SetActive(false);
            new GameObject().AddComponent<CoinCollector>().coin = c.gameObject;
            c.CancelInvoke("GetDeleted");
        }
    }
}

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Overshoot
{
    /// <summary>
    /// Plugs from one alt fire. Members[0] is vanilla's plug, and entries may since have been
    /// destroyed.
    /// </summary>
    internal class ZapGroup
    {
        public readonly List<Zapper> Members = new List<Zapper>();
    }

    internal static class JumpstartAccess
    {
        // Which group a plug belongs to, readable from Zapper.Update
        public static readonly ConditionalWeakTable<Zapper, ZapGroup> Tags =
            new ConditionalWeakTable<Zapper, ZapGroup>();
        // The most recent group per gun, for culling the old group when the gun fires again
        public static readonly ConditionalWeakTable<Nailgun, ZapGroup> Current =
            new ConditionalWeakTable<Nailgun, ZapGroup>();

        public static readonly AccessTools.FieldRef<Nailgun, Zapper> CurrentZapper =
            AccessTools.FieldRefAccess<Nailgun, Zapper>("currentZapper");

        // Variation 2 green nailgun + green sawblade launcher
        public static bool Applies(Nailgun ng)
        {
            return Plugin.Enabled.Value && NailgunConfig.AffectJumpstart.Value
                && ng.variation == 2;
        }
    }

    [HarmonyPatch(typeof(Nailgun), "ShootZapper")]
    internal static class Nailgun_ShootZapper_Patch
    {
        // Cull the previous group before the vanilla body spawns the new plug.
        private static void Prefix(Nailgun __instance)
        {
            if (!JumpstartAccess.Applies(__instance)) return;

            // Every surviving plug from the previous shot is broken and the list cleared before
            // vanilla spawns the new one.
            if (JumpstartAccess.Current.TryGetValue(__instance, out var old))
            {
                foreach (var z in old.Members)
                    if (z != null) z.Break(true);
                old.Members.Clear();
            }
        }

        private static void Postfix(Nailgun __instance)
        {
            if (!JumpstartAccess.Applies(__instance)) return;

            var cur = JumpstartAccess.CurrentZapper(__instance);
            if (cur == null) return;

            // Tag vanilla's plug and publish the cull handle
            var group = new ZapGroup();
            group.Members.Add(cur);
            // Remove before Add, because ConditionalWeakTable.Add throws if the key is already
            // present.
            JumpstartAccess.Tags.Remove(cur);
            JumpstartAccess.Tags.Add(cur, group);
            JumpstartAccess.Current.Remove(__instance);
            JumpstartAccess.Current.Add(__instance, group);

            var cc = OverheatAccess.Cc(__instance);
            // Vanilla's plug stays tagged and grouped even when no extras can be spawned.
            if (cc == null || __instance.zapper == null) return;
            var targeter = OverheatAccess.Targeter(__instance);

            int total = NailgunConfig.PlugCount.Value;
            // PlugCount includes vanilla's plug: 25 spawns 24 extras.
            for (int i = 0; i < total - 1; i++)
            {
                var z = Object.Instantiate(__instance.zapper, cc.GetDefaultPos(),
                    __instance.transform.rotation);
                // Faces the gun's forward first. Auto-aim then overrides that, and spread is
                // applied on top.
                z.transform.forward = __instance.transform.forward;
                if (targeter != null && targeter.CurrentTarget && targeter.IsAutoAimed)
                {
                    z.transform.LookAt(targeter.CurrentTargetAimPosition);
                }
                float spread = NailgunConfig.PlugSpread.Value;
                if (spread > 0f)
                {
                    // The tilt falls inside a circle of radius spread, so x and y together stay
                    // within 30 degrees at the default.
                    var circle = Random.insideUnitCircle * spread;
                    z.transform.Rotate(circle.x, circle.y, 0f);
                }
                // Launch the plug along its facing
                var rb = z.GetComponent<Rigidbody>();
                if (rb != null) rb.AddForce(z.transform.forward * 100f, ForceMode.VelocityChange);

                z.lineStartTransform = __instance.zapperAttachTransform;
                z.connectedRB = NewMovement.Instance.rb;
                z.sourceWeapon = __instance.gameObject;

                // No collisions between the plugs themselves, in either direction
                var cols = z.GetComponentsInChildren<Collider>();
                // Each new plug is paired with every earlier member, so all plug pairs are
                // covered: 25 plugs make 300 pairs.
                foreach (var member in group.Members)
                {
                    if (member == null) continue;
                    foreach (var c1 in cols)
                        foreach (var c2 in member.GetComponentsInChildren<Collider>())
                            if (c1 != null && c2 != null) Physics.IgnoreCollision(c1, c2);
                }

                var src = z.GetComponent<AudioSource>();
                // Scales the plug's own volume: 0.3 leaves 30%.
                if (src != null) src.volume *= NailgunConfig.ExtraPlugVolume.Value;

                group.Members.Add(z);
                // No Remove needed: z was just instantiated, so it has no tag yet.
                JumpstartAccess.Tags.Add(z, group);
            }
        }
    }

    // After vanilla's charging this frame: one shared charge per group, the highest of the
    // attached members. Detached members keep their own value.
    [HarmonyPatch(typeof(Zapper), "Update")]
    internal static class Zapper_Update_Patch
    {
        private static void Postfix(Zapper __instance)
        {
            // Untagged plugs, fired while the change was off, keep vanilla charging.
            if (!JumpstartAccess.Tags.TryGetValue(__instance, out var group)) return;
            if (!Plugin.Enabled.Value || !NailgunConfig.AffectJumpstart.Value) return;
            if (!__instance.attached) return;

            // Extra speed = (mult-1) * dt on top of vanilla's own charging
            float extra = (NailgunConfig.ZapChargeMultiplier.Value - 1f) * Time.deltaTime;
            // Capped at 5. A multiplier below 1 adds nothing rather than draining.
            float charge = Mathf.Min(5f, __instance.charge + Mathf.Max(0f, extra));
            // Each attached member takes the group maximum in its own Update, so the
            // fastest-charging plug carries the rest. Its own charge is skipped: vanilla has just
            // raised it past the cap.
            foreach (var z in group.Members)
            {
                if (z != null && z != __instance && z.attached && z.charge > charge)
                    charge = z.charge;
            }
            __instance.charge = charge;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overshoot.Tests
{
    public class ShotgunTests : HostTest
    {
        static float Over(Shotgun gun) => ShotgunAccess.Get(gun).Over;

        // A shotgun with its sounds, its bar (left to right, xMin -50) and fill, aimed by the player's camera.
        Shotgun Shotgun(int variation)
        {
            Shotgun gun = Weapon<Shotgun>();
            gun.variation = variation;
            Sound(gun, "tempChargeSound");
            Sound(gun, "gunAud", 0.5f);
            gun.sliderFill = gun.gameObject.AddComponent<Image>();
            var bar = new GameObject("Bar");
            bar.AddComponent<RectTransform>().rect = new Rect(-50f, -5f, 100f, 10f);
            Set(gun, "chargeSlider", bar.AddComponent<Slider>());
            Set(gun, "cam", Player);
            Set(gun, "targeter", Targeter);
            return gun;
        }

        static void Charge(Shotgun gun, bool charging, float force)
        {
            Set(gun, "charging", charging);
            Set(gun, "grenadeForce", force);
        }

        static Transform Bar(Shotgun gun) => Get<Slider>(gun, "chargeSlider").transform;

        [Fact]
        public void CoreEjectHeldPastFull_Overcharges_WithHigherPitchRainbowAndLongerBar()
        {
            Shotgun gun = Shotgun(0);
            Charge(gun, true, 60f);
            Frames(100);
            Assert.Equal(100.4f, Over(gun), 0.05f);

            // Let go with force left: the overcharge stays.
            Charge(gun, false, 30f);
            ShotgunAccess.Get(gun).Over = 60f;
            Frames(1);
            Assert.Equal(1.25f, Get<AudioSource>(gun, "tempChargeSound").pitch, 0.001f);
            Assert.Equal(2f, Bar(gun).localScale.x);
            Assert.Equal(new Vector3(50f, 0f, 0f), Bar(gun).localPosition);
            ShotgunAccess.Get(gun).Over = 30f;
            Frames(1);
            Assert.Equal(new Color(0f, 1f, 1f), gun.sliderFill.color);

            // No force left: the overcharge ends and the bar is put back.
            Charge(gun, false, 0f);
            Frames(1);
            Assert.Equal(0f, Over(gun));
            Assert.Equal(Vector3.one, Bar(gun).localScale);
            Assert.Equal(Vector3.zero, Bar(gun).localPosition);
        }

        [Fact]
        public void CoreEjectOvercharge_IsCapped_ResetsBelowFull_AndEndsWhenDisabled_ButNotThePumps()
        {
            Shotgun gun = Shotgun(0), pump = Shotgun(1);
            Charge(gun, true, 60f);
            Charge(pump, true, 60f);
            using (Setting(ShotgunConfig.MaxOvercharge, 10f)) Frames(50);
            Assert.Equal(10f, Over(gun));
            Assert.Equal(0f, Over(pump));
            Charge(gun, true, 59f);
            Frames(1);
            Assert.Equal(0f, Over(gun));

            Charge(gun, true, 60f);
            Frames(10);
            ShotgunAccess.Get(pump).Over = 5f;
            gun.gameObject.SetActive(false);
            pump.gameObject.SetActive(false);
            Assert.Equal(0f, Over(gun));
            Assert.Equal(Vector3.one, Bar(gun).localScale);
            Assert.Equal(5f, Over(pump));
        }

        [Fact]
        public void OverchargedCoreRelease_FliesFaster_AndExplodesHarderAndBigger()
        {
            Shotgun gun = Shotgun(0);
            Grenade core = Prefab<Grenade>("Core");
            Body(core);
            core.explosion = Prefab<Explosion>("Blast").gameObject;
            core.explosion.GetComponent<Explosion>().damage = 10f;
            gun.grenade = core.gameObject;
            Set(gun, "grenadeVector", Vector3.forward);
            Set(gun, "grenadeForce", 60f);
            Grenade earlier = UnityEngine.Object.Instantiate(core);

            ShotgunAccess.Get(gun).Over = 60f;
            gun.ShootSinks();
            Grenade fresh = All<Grenade>().Single(g => g != earlier);
            Rigidbody rb = fresh.GetComponent<Rigidbody>();
            Assert.Equal(new Vector3(0f, 0f, 130f), rb.velocity);
            Assert.NotEqual(Vector3.zero, rb.angularVelocity);
            Assert.Equal(2f, fresh.totalDamageMultiplier);
            Assert.Equal(1f, earlier.totalDamageMultiplier);
            Assert.Equal(Vector3.zero, earlier.GetComponent<Rigidbody>().velocity);
            AudioSource aud = Get<AudioSource>(gun, "gunAud");
            Assert.Equal(0.6f, aud.volume, 0.001f);
            Assert.Equal(0.95f, aud.pitch, 0.001f);
            Assert.Equal(0f, Over(gun));

            fresh.Explode();
            earlier.Explode();
            Explosion[] blasts = All<Explosion>();
            Assert.Contains(blasts, b => b.transform.localScale.x == 1.5f && b.damage == 20f);
            Assert.Contains(blasts, b => b.transform.localScale.x == 1f && b.damage == 10f);

            ShotgunAccess.Get(gun).Over = 60f;
            gun.ShootSinks();
            using (Setting(ShotgunConfig.MaxSizeScale, 1.2f)) All<Grenade>().Single().Explode();
            Assert.Contains(All<Explosion>(), b => b.transform.localScale.x == 1.2f);
        }

        Shotgun SawLauncher()
        {
            Shotgun gun = Shotgun(2);
            Chainsaw saw = Prefab<Chainsaw>("Saw");
            Body(saw);
            gun.chainsaw = saw;
            gun.shootPoints = new[] { new GameObject("ShootPoint").transform };
            return gun;
        }

        static Vector3[] SawVelocities(Shotgun gun) =>
            Get<List<Chainsaw>>(gun, "currentChainsaws").Select(s => s.GetComponent<Rigidbody>().velocity).ToArray();

        [Fact]
        public void OverchargedSawShot_FiresExtraFasterSaws_FannedOut()
        {
            Shotgun gun = SawLauncher();
            Transform[] points = gun.shootPoints;
            ShotgunAccess.Get(gun).Over = 3200f;
            gun.ShootSaw(false);
            Vector3[] saws = SawVelocities(gun);
            Assert.Equal(3, saws.Length);
            Assert.Same(points, gun.shootPoints);
            Assert.All(saws, v => Assert.Equal(15f + 4800f, v.z, 0.01f));
            Assert.Equal(0f, new Vector2(saws[0].x, saws[0].y).magnitude);
            Assert.All(saws.Skip(1), v => Assert.Equal(3270f * 1.5f * 0.15f, new Vector2(v.x, v.y).magnitude, 0.05f));
            Assert.Equal(1f, Get<AudioSource>(gun, "gunAud").volume);
            Assert.Equal(0.4f, Get<AudioSource>(gun, "gunAud").pitch);
            Assert.Equal(0f, Over(gun));
        }

        [Fact]
        public void SawShot_FliesAtTheAutoAimTarget_NoSawChangesNothing_AndAThrowStillRestoresShootPoints()
        {
            Shotgun gun = SawLauncher();
            Transform[] points = gun.shootPoints;
            ShotgunAccess.Get(gun).Over = 100f;
            gun.ShootSaw(true);
            Assert.Empty(SawVelocities(gun));
            Assert.Equal(100f, Over(gun));

            Chainsaw prefab = gun.chainsaw;
            gun.chainsaw = null;
            Assert.ThrowsAny<Exception>(() => gun.ShootSaw(false));
            Assert.Same(points, gun.shootPoints);

            gun.chainsaw = prefab;
            Targeter.CurrentTarget = new GameObject("Target").AddComponent<BoxCollider>();
            Targeter.IsAutoAimed = true;
            Targeter.CurrentTargetAimPosition = new Vector3(10f, 0f, 0f);
            gun.ShootSaw(false);
            Assert.Equal(new Vector3(150f, 0f, 15f), SawVelocities(gun).Single());
        }
    }
}

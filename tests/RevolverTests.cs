/*
 * Checks the revolver overcharge and the marksman coin changes. Holding a full piercer charge on a
 * ready piercer or sharpshooter builds an Over value for each gun, read through Overcharge.Get.
 * Over scales the charge effect, sound and light, multiplies the super beam's damage and force
 * when it is spent, spins the sharpshooter twirl, and caps debris from super beams. The marksman
 * tests hold Fire2 to auto-throw coins, and place coins by hand to watch old coins merge. Time
 * moves only through Frames, and settings change for one using block through Setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Overshoot.Tests
{
    public class RevolverTests : HostTest
    {
        static float Over(Revolver gun) => Overcharge.Get(gun).Over;

        [Fact]
        public void PiercerHeld_Overcharges_WithBiggerLouderWiderEffect_ThatFades()
        {
            Revolver gun = Revolver(0);
            // The charge effect has a glow renderer whose shared material has _Color alpha 0.5, so
            // a fade can be read back from a property block on that renderer.
            var effect = new GameObject("ChargeEffect");
            gun.chargeEffect = effect;
            var glow = new GameObject("Glow").AddComponent<MeshRenderer>();
            glow.transform.SetParent(effect.transform);
            glow.sharedMaterial = new Material();
            glow.sharedMaterial.SetColor("_Color", new Color(1f, 1f, 1f, 0.5f));
            AudioSource crackle = Sound(gun, "ceaud");
            var light = gun.gameObject.AddComponent<Light>();
            Set(gun, "celight", light);
            Hold(gun);

            // After 50 frames Over is about 120.4, making the total 220.4. That gives effect scale
            // 220.4 × 0.02 = 4.408, crackle pitch 220.4 × 0.005 = 1.102 and light range 220.4 ×
            // 0.01 = 2.204.
            Frames(50);
            float total = 100f + Over(gun);
            Assert.Equal(120.4f, Over(gun), 0.05f);
            Assert.Equal(total * 0.02f, effect.transform.localScale.x, 0.001f);
            Assert.Equal(total * 0.005f, crackle.pitch, 0.001f);
            Assert.Equal(total * 0.01f, light.range, 0.001f);
            // With VisualScaleCap at 3, the 4.4 scale is held at 3.
            using (Setting(Plugin.VisualScaleCap, 3f))
            {
                Frames(1);
                Assert.Equal(3f, effect.transform.localScale.x);
            }

            // Let go while the gun is busy: the overcharge stays, at total 750 the effect is at 0.9 opacity.
            Set(gun, "chargingPierce", false);
            Overcharge.Get(gun).Over = 650f;
            // At a total of 750, 750 × 0.005 would give pitch 3.75, but the pitch stops at 3.
            Frames(1);
            Assert.Equal(3f, crackle.pitch);
            var block = new MaterialPropertyBlock();
            glow.GetPropertyBlock(block);
            // The fade is read from the renderer's property block: 0.5 × 0.9 = 0.45.
            Assert.Equal(0.45f, block.GetColor(Shader.PropertyToID("_Color")).a, 0.0001f);

            // Ready to shoot again: the overcharge is gone and so is the fade.
            Set(gun, "shootReady", true);
            Frames(1);
            Assert.Equal(0f, Over(gun));
            // Clearing the fade removes the renderer's property block altogether, rather than
            // setting alpha back.
            Assert.False(glow.HasPropertyBlock());
        }

        [Fact]
        public void Overcharge_NeedsHeldFullChargeAndAReadyGun_AndResetsBelowFull()
        {
            Revolver gun = Revolver(0);
            Hold(gun);
            // With gunReady false, a held full charge builds nothing. Once it is true, Over grows.
            Set(gun, "gunReady", false);
            Frames(5);
            Assert.Equal(0f, Over(gun));
            Set(gun, "gunReady", true);
            Frames(5);
            Assert.True(Over(gun) > 0f);
            // A charge of 99, just below full, drops Over straight back to 0.
            gun.pierceShotCharge = 99f;
            Frames(1);
            Assert.Equal(0f, Over(gun));
        }

        [Fact]
        public void Overcharge_IsCapped_AndOnlyForThePiercerAndSharpshooter()
        {
            Revolver piercer = Revolver(0), marksman = Revolver(1), sharpshooter = Revolver(2);
            foreach (Revolver gun in new[] { piercer, marksman, sharpshooter }) Hold(gun);
            // With MaxOvercharge at 50, the piercer and sharpshooter stop at 50 and the marksman
            // gets none.
            using (Setting(Plugin.MaxOvercharge, 50f)) Frames(50);
            Assert.Equal(50f, Over(piercer));
            Assert.Equal(0f, Over(marksman));
            Assert.Equal(50f, Over(sharpshooter));
            // With AffectPiercer off, the piercer keeps its 50 without growing or resetting. The
            // sharpshooter, its cap back at the default, climbs past 50.
            using (Setting(Plugin.AffectPiercer, false)) Frames(5);
            Assert.Equal(50f, Over(piercer));
            Assert.True(Over(sharpshooter) > 50f);
        }

        [Fact]
        public void SuperShot_BuffsEachNewBeamOnce_AndSpendsTheOvercharge()
        {
            Revolver gun = Revolver(2);
            RevolverBeam prefab = gun.revolverBeamSuper.GetComponent<RevolverBeam>();
            prefab.enemyDamageOverride = 4f;
            prefab.ricochetAmount = 1;
            // Over 150 gives a multiplier of (100 + 150) / 100 = 2.5. Damage goes from 3 to 7.5,
            // enemyDamageOverride from 4 to 10 and bulletForce to 250, and the beam gains one
            // ricochet.
            Overcharge.Get(gun).Over = 150f;
            gun.Shoot(2);
            RevolverBeam first = All<RevolverBeam>().Single();
            Assert.Equal(7.5f, first.damage, 0.001f);
            Assert.Equal(10f, first.enemyDamageOverride, 0.001f);
            Assert.Equal(250, first.bulletForce);
            Assert.Equal(2, first.ricochetAmount);
            // The prefab is left as it was, and the shot spends the whole overcharge.
            Assert.Equal(3f, prefab.damage);
            Assert.Equal(0f, Over(gun));

            Overcharge.Get(gun).Over = 50f;
            gun.Shoot(2);
            RevolverBeam second = All<RevolverBeam>().Single(b => b != first);
            // Over 50 gives 3 × 1.5 = 4.5 and no extra ricochet. The first beam is not buffed a
            // second time.
            Assert.Equal(7.5f, first.damage, 0.001f);
            Assert.Equal(4.5f, second.damage, 0.001f);
            Assert.Equal(1, second.ricochetAmount);

            // Another shot type keeps the overcharge.
            Overcharge.Get(gun).Over = 50f;
            // Shot type 1 is not the super shot, so it neither buffs nor spends.
            gun.Shoot(1);
            Assert.Equal(50f, Over(gun));
        }

        [Fact]
        public void SharpshooterTwirl_SpinsWithOvercharge_ThenSlowsAndSnapsOff()
        {
            Revolver gun = Revolver(2), alt = Revolver(2);
            alt.altVersion = true;
            AudioSource crackle = Sound(gun, "ceaud");
            foreach (Revolver r in new[] { gun, alt })
            {
                r.twirlBone = new GameObject("Twirl").transform;
                Hold(r);
            }
            // The twirl runs for 40 frames of 0.025 s each, at 900 per hundred, growth of 50 a
            // second and no acceleration.
            using (Setting(Plugin.SpinPerHundred, 900f))
            using (Setting(Plugin.GrowthPerSecond, 50f))
            using (Setting(Plugin.AccelerationPerSecond, 0f))
                Frames(40, 0.025f);

            // Over grows 1.25 a frame to 50, so the kept angle is 9 x 0.025 x 1.25 x (1 + ... + 40),
            // and each frame turns the bone that far past its pose, not past the last frame's turn.
            OverState s = Overcharge.Get(gun);
            Assert.Equal(50f, s.Over, 0.01f);
            Assert.Equal(230.625f, s.ExtraAngle, 0.05f);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(s.ExtraAngle, Vector3.forward), gun.twirlBone.localRotation) < 0.05f);
            // The alt model turns its bone about Vector3.left instead of Vector3.forward.
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(s.ExtraAngle, Vector3.left), alt.twirlBone.localRotation) < 0.05f);
            // Crackle pitch rises 0.15 per 100 of Over: 1 + 0.5 × 0.15 = 1.075 at Over 50.
            Assert.Equal(1f + s.Over / 100f * 0.15f, crackle.pitch, 0.001f);

            Set(gun, "chargingPierce", false);
            // Once released with twirlRecovery on, the spin decays by exp(-4 × dt) each frame. A
            // plain frame here is 0.02 s, so the spin keeps about 0.923 of its speed.
            gun.twirlRecovery = true;
            float before = s.SpinSpeed;
            Frames(1);
            Assert.Equal(before * Mathf.Exp(-4f * 0.02f), s.SpinSpeed, 0.01f);
            // After 120 more frames, the spin and the kept angle are exactly 0 rather than tailing
            // off.
            Frames(120);
            Assert.Equal(0f, s.SpinSpeed);
            Assert.Equal(0f, s.ExtraAngle);
        }

        static Transform[] Gibs() => All<Transform>("EnviroGib");

        [Fact]
        public void SuperBeamDebris_IsCappedAtItsBaseDamageTimesMaxDebrisScale()
        {
            Revolver gun = Revolver(0);
            // Over 500 makes the super beam 3 × 6 = 18 damage. A plain beam of 18 damage gives 180
            // gibs (see the next test), but this one gives only 27, each of scale 9.
            Overcharge.Get(gun).Over = 500f;
            gun.Shoot(2);
            Frames(1);
            Assert.Equal(27, Gibs().Length);
            Assert.All(Gibs(), g => Assert.Equal(9f, g.localScale.x));
        }

        [Fact]
        public void Debris_OfOtherBeamsOrOutsideHits_PassesUntouched()
        {
            Revolver gun = Revolver(0);
            gun.Shoot(2);
            Frames(1);
            // Clears the existing gibs, runs the maker, advances one frame and counts what was
            // created.
            int Gibbed(Action make)
            {
                foreach (Transform g in Gibs()) UnityEngine.Object.Destroy(g.gameObject);
                make();
                Frames(1);
                return Gibs().Length;
            }
            RevolverBeam Beam(RevolverBeam.BeamType type, int variation)
            {
                var beam = UnityEngine.Object.Instantiate(gun.revolverBeamSuper).GetComponent<RevolverBeam>();
                beam.beamType = type;
                beam.gunVariation = variation;
                beam.damage = 18f;
                return beam;
            }
            // Gibs created directly, outside any beam, come out as asked: 100.
            Assert.Equal(100, Gibbed(() => SceneHelper.CreateEnviroGibs(Vector3.zero, 50f, 100)));
            // A railcannon beam, or a revolver beam of variation 1, with 18 damage keeps the
            // game's 180 gibs.
            Assert.Equal(180, Gibbed(() => Beam(RevolverBeam.BeamType.Railgun, 0)));
            Assert.Equal(180, Gibbed(() => Beam(RevolverBeam.BeamType.Revolver, 1)));
            // MaxDebrisScale 0 lets even a piercer beam through with all 180. With the default,
            // the same beam makes 27.
            using (Setting(Plugin.MaxDebrisScale, 0f))
                Assert.Equal(180, Gibbed(() => Beam(RevolverBeam.BeamType.Revolver, 0)));
            Assert.Equal(27, Gibbed(() => Beam(RevolverBeam.BeamType.Revolver, 0)));
        }

        /// <summary>
        /// Builds a marksman with a coin prefab of power 2 and one ricochet, with a Rigidbody and a
        /// hit sound. The merge test sums these values.
        /// </summary>
        Revolver Marksman()
        {
            Revolver gun = Revolver(1);
            Coin coin = Prefab<Coin>("Coin");
            coin.rb = Body(coin);
            coin.power = 2f;
            coin.ricochets = 1;
            coin.coinHitSound = Prefab<AudioSource>("CoinHit").gameObject;
            gun.coin = coin.gameObject;
            Set(gun, "wc", Charges);
            Set(gun, "wid", gun.gameObject.AddComponent<WeaponIdentifier>());
            return gun;
        }

        /// <summary>
        /// A coin thrown by hand with no spread leaves at exactly this velocity.
        /// </summary>
        static Vector3 ThrowVelocity => Vector3.forward * 20f + Vector3.up * 15f;

        [Fact]
        public void MarksmanHeld_ThrowsCoinsEverFaster_WithGrowingSpread_AndEndlessCharge()
        {
            Revolver gun = Marksman();
            Input.InputSource.Fire2.Press();
            Frames(1);
            Assert.Empty(All<Coin>());
            // The first gap is measured from the frame after the press, not from a coin.
            var times = new List<float> { Time.time };
            for (int i = 0; i < 99; i++)
            {
                int before = All<Coin>().Length;
                Frames(1);
                if (All<Coin>().Length > before) times.Add(Time.time);
            }
            // The marksman charge stays at 400 however many coins are thrown.
            Assert.Equal(400f, Charges.rev1charge);
            // Throws speed up: the first gap is about 0.35 s and the last about 0.16 s.
            Assert.InRange(times[1] - times[0], 0.33f, 0.37f);
            Assert.InRange(times[^1] - times[^2], 0.139f, 0.181f);
            Coin last = All<Coin>().Last();
            // The last coin's velocity is off the plain throw velocity, but by no more than a
            // 12-degree spread allows at a forward speed of 20: tan 12° × 20 ≈ 4.25.
            Assert.InRange((last.rb.velocity - ThrowVelocity).magnitude, 0.0001f, Mathf.Tan(12f * Mathf.Deg2Rad) * 20f + 0.001f);

            // Released: the ramp starts over, so a coin thrown by hand now gets no spread.
            Input.InputSource.Fire2.Release();
            Frames(1);
            // MarksmanAccess.ThrowCoin is invoked by reflection as a throw by hand, and after the
            // release it gets no spread at all.
            MarksmanAccess.ThrowCoin.Invoke(gun, null);
            Assert.Equal(ThrowVelocity, All<Coin>().Last().rb.velocity);
        }

        [Theory]
        [InlineData("cheat combo")]
        [InlineData("input locked")]
        [InlineData("not activated")]
        [InlineData("weapon delay")]
        public void MarksmanAutoThrow_WaitsWhileAGateIsShut(string gate)
        {
            Revolver gun = Marksman();
            Close(gate, Get<WeaponIdentifier>(gun, "wid"));
            Input.InputSource.Fire2.Press();
            Frames(50);
            Assert.Empty(All<Coin>());
        }

        /// <summary>
        /// Places a coin from the prefab and gives it the gun as sourceWeapon.
        /// </summary>
        static Coin Thrown(Revolver gun, Vector3 at)
        {
            var coin = UnityEngine.Object.Instantiate(gun.coin, at, Quaternion.identity).GetComponent<Coin>();
            coin.sourceWeapon = gun.gameObject;
            return coin;
        }

        [Fact]
        public void TwoOldCoinsNearby_MergeIntoOneBiggerCoin()
        {
            Revolver gun = Marksman();
            Coin a = Thrown(gun, new Vector3(0f, 0f, 5f)), b = Thrown(gun, new Vector3(0.5f, 0f, 5f));
            // The coins are 0.5 apart. They have not merged at 6 frames but have by 8, so they
            // need some age first.
            Frames(6);
            Assert.Equal(2, All<Coin>().Length);
            Frames(2);
            Coin merged = All<Coin>().Single();
            Assert.Equal("MergedCoin x2", merged.name);
            // The merged coin sits at the midpoint, x 0.25. It sums power 2 + 2 = 4 and ricochets
            // 1 + 1 = 2, is scaled to 2, moves straight up at 25, and its hit sound plays at pitch
            // 1.15.
            Assert.Equal(0.25f, merged.transform.position.x, 0.001f);
            Assert.Equal(4f, merged.power);
            Assert.Equal(2, merged.ricochets);
            Assert.Equal(2f, merged.transform.localScale.x);
            Assert.Equal(new Vector3(0f, 25f, 0f), merged.rb.velocity);
            Assert.Equal(Vector3.down * 9.81f, merged.rb.GetGravityVector());
            Assert.Equal(1.15f, All<AudioSource>("CoinHit(Clone)").Single().lastPlayedPitch, 0.001f);
            foreach (Coin old in new[] { a, b })
            {
                // The old coins are deactivated and untracked rather than destroyed, and each one
                // gets a CoinCollector pointing at it.
                Assert.False(old.gameObject.activeSelf || old.tracked);
                Assert.Contains(All<CoinCollector>(), c => c.coin == old.gameObject);
            }
        }

        [Fact]
        public void ShotOrDistantCoinsStayApart_AndAMergedCoinMergesAgainNextFrame()
        {
            Revolver gun = Marksman();
            // A coin already shot does not merge, even 0.1 from another coin, and a coin 5 away
            // stays apart, so three coins remain.
            Thrown(gun, Vector3.zero).shot = true;
            Thrown(gun, new Vector3(0.1f, 0f, 0f));
            Thrown(gun, new Vector3(5f, 0f, 0f));
            Frames(10);
            Assert.Equal(3, All<Coin>().Length);

            using (Setting(MarksmanConfig.MergeMinAge, 0f))
            {
                // Three coins sit at one spot with no minimum age. One pair merges on the first
                // frame, and on the next frame the x2 coin takes in the third. That leaves the
                // three earlier coins plus one x3 coin.
                for (int i = 0; i < 3; i++) Thrown(gun, new Vector3(0f, 0f, 20f));
                Frames(1);
                Assert.Single(All<Coin>("MergedCoin x2"));
                Frames(1);
                Assert.Empty(All<Coin>("MergedCoin x2"));
                Assert.Single(All<Coin>("MergedCoin x3"));
                Assert.Equal(4, All<Coin>().Length);
            }
        }
    }
}

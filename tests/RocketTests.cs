using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overshoot.Tests
{
    public class RocketTests : HostTest
    {
        float Fov => Player.GetComponent<Camera>().fieldOfView;

        [Fact]
        public void RailcannonZoomHeld_KeepsClosing_AndStartsOverWhenReleasedOrDisabled()
        {
            var rail = new GameObject("Railcannon").AddComponent<Railcannon>();
            Set(rail, "cc", Cam);
            Set(rail, "zooming", true);
            Frames(25);
            Assert.Equal(45f * Mathf.Exp(-1.5f), Fov, 0.01f);
            using (Setting(RailcannonConfig.MinFov, 20f))
            {
                Frames(1);
                Assert.Equal(20f, Fov);
            }
            Frames(150);
            Assert.Equal(0.01f, Fov);

            Set(rail, "zooming", false);
            Frames(1);
            Set(rail, "zooming", true);
            Frames(1);
            Assert.Equal(45f * Mathf.Exp(-0.06f), Fov, 0.01f);
            Frames(10);
            rail.gameObject.SetActive(false);
            rail.gameObject.SetActive(true);
            Frames(1);
            Assert.Equal(45f * Mathf.Exp(-0.06f), Fov, 0.01f);
        }

        static Grenade Rocket(bool frozen)
        {
            var rocket = new GameObject("Rocket").AddComponent<Grenade>();
            rocket.rocket = true;
            rocket.rocketSpeed = 100f;
            rocket.frozen = frozen;
            Rigidbody rb = Body(rocket);
            rb.angularVelocity = Vector3.one;
            Set(rocket, "rb", rb);
            var effect = new GameObject("FreezeEffect");
            effect.transform.SetParent(rocket.transform);
            Set(rocket, "freezeEffect", effect);
            return rocket;
        }

        [Fact]
        public void FrozenRocket_FliesBackwards_AndTheTimerTicksFaster()
        {
            Grenade frozen = Rocket(true), kinematic = Rocket(true), flying = Rocket(false);
            kinematic.GetComponent<Rigidbody>().isKinematic = true;
            RocketLauncher launcher = Launcher(0);
            launcher.currentTimerTickSound = launcher.gameObject.AddComponent<AudioSource>();
            launcher.currentTimerTickSound.pitch = 0.8f;
            Frames(3);
            Rigidbody rb = frozen.GetComponent<Rigidbody>();
            Assert.Equal(new Vector3(0f, 0f, -100f), rb.velocity);
            Assert.Equal(Vector3.zero, rb.angularVelocity);
            Assert.False(frozen.transform.GetChild(0).gameObject.activeSelf);
            Assert.True(kinematic.transform.GetChild(0).gameObject.activeSelf);
            Assert.Equal(Vector3.one, kinematic.GetComponent<Rigidbody>().angularVelocity);
            Assert.Equal(new Vector3(0f, 0f, 100f), flying.GetComponent<Rigidbody>().velocity);
            Assert.Equal(4f, launcher.currentTimerTickSound.pitch, 0.001f);
            using (Setting(RocketLauncherConfig.TickSpeedMultiplier, 0f)) Frames(1);
            Assert.Equal(0.008f, launcher.currentTimerTickSound.pitch, 0.0001f);
        }

        // A rocket launcher wired as the game wires it, with a cannonball (damage 10) and oil prefab.
        RocketLauncher Launcher(int variation)
        {
            RocketLauncher launcher = Weapon<RocketLauncher>();
            launcher.variation = variation;
            Sound(launcher, "chargeSound");
            Sound(launcher, "aud", 0.5f);
            Set(launcher, "napalmMuzzleFlashSounds", new[] { new GameObject("Spray").AddComponent<AudioSource>() });
            Set(launcher, "timerArm", new GameObject("Arm").AddComponent<RectTransform>());
            Set(launcher, "timerMeter", new GameObject("Meter").AddComponent<Image>());
            Image[] colorables = { new GameObject().AddComponent<Image>(), new GameObject().AddComponent<Image>() };
            colorables[1].color = new Color(1f, 1f, 1f, 0.7f);
            Set(launcher, "variationColorables", colorables);
            Set(launcher, "colorablesTransparencies", new[] { 0.5f });
            Cannonball ball = Prefab<Cannonball>("Cannonball");
            ball.damage = 10f;
            launcher.cannonball = ball.gameObject.AddComponent<Rigidbody>();
            Set(ball, "rb", launcher.cannonball);
            Set(launcher, "napalmProjectile", Body(Prefab<Transform>("Oil")));
            return launcher;
        }

        [Fact]
        public void SrsHeldPastFull_Overcharges_TurningTheArmRoundTheRainbowWithRisingPitch()
        {
            RocketLauncher launcher = Launcher(1);
            Set(launcher, "cbCharge", 1f);
            Input.InputSource.Fire2.Press();
            Frames(100);
            float over = CannonAccess.States.GetOrCreateValue(launcher).Over;
            Assert.Equal(2.3f, over, 0.01f);
            Quaternion arm = Get<RectTransform>(launcher, "timerArm").localRotation;
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, -over * 360f), arm), 0.05f);
            Image[] colorables = Get<Image[]>(launcher, "variationColorables");
            Color hue = Color.HSVToRGB(over / 3f, 1f, 1f);
            Assert.Equal(new Color(hue.r, hue.g, hue.b, 0.5f), colorables[0].color);
            Assert.Equal(0.7f, colorables[1].color.a);
            Assert.Equal(1.5f + over * 0.15f, Get<AudioSource>(launcher, "chargeSound").pitch, 0.001f);
            using (Setting(RocketLauncherConfig.CannonMaxOvercharge, 1f)) Frames(1);
            Assert.Equal(1f, CannonAccess.States.GetOrCreateValue(launcher).Over);

            Set(launcher, "cbCharge", 0f);
            Frames(1);
            Assert.Equal(0f, CannonAccess.States.GetOrCreateValue(launcher).Over);
        }

        [Fact]
        public void OverchargedCannonball_IsFasterHarderBiggerAndHeavier_AndBoostedOnce()
        {
            RocketLauncher launcher = Launcher(1);
            launcher.ShootCannonball();
            Cannonball plain = All<Cannonball>().Single();
            Frames(1);
            CannonAccess.States.GetOrCreateValue(launcher).Over = 2f;
            launcher.ShootCannonball();
            Cannonball big = All<Cannonball>().Single(b => b != plain);
            Rigidbody bigRb = big.GetComponent<Rigidbody>(), plainRb = plain.GetComponent<Rigidbody>();
            Assert.Equal(new Vector3(0f, 0f, 225f), bigRb.velocity);
            Assert.Equal(150f, plainRb.velocity.z);
            Assert.Equal((30f, 10f), (big.damage, plain.damage));
            Assert.Equal(1.3f, big.transform.localScale.x, 0.0001f);
            AudioSource aud = Get<AudioSource>(launcher, "aud");
            Assert.Equal(0.7f, aud.volume, 0.0001f);
            Assert.Equal(0.9f, aud.pitch, 0.0001f);
            Assert.Equal(0f, CannonAccess.States.GetOrCreateValue(launcher).Over);

            float plainFall = plainRb.velocity.y;
            Frames(1);
            Assert.Equal((plainRb.velocity.y - plainFall) * 1.1f, bigRb.velocity.y, 0.0001f);
            CannonAccess.States.GetOrCreateValue(launcher).Over = 2f;
            launcher.ShootCannonball();
            Assert.Equal(30f, big.damage);
        }

        [Fact]
        public void FirestarterSpraying_RampsTheMeterArmAndSound_ThenFallsBack()
        {
            RocketLauncher launcher = Launcher(2);
            AudioSource spray = Get<AudioSource[]>(launcher, "napalmMuzzleFlashSounds")[0];
            spray.volume = 0.5f;
            Image meter = Get<Image>(launcher, "timerMeter");
            Charges.rocketNapalmFuel = 0.3f;
            Set(launcher, "firingNapalm", true);
            Frames(50);
            Assert.Equal(1f, Charges.rocketNapalmFuel);
            Assert.Equal(1f, meter.fillAmount, 0.001f);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, Get<RectTransform>(launcher, "timerArm").localRotation), 0.1f);
            float t = 1f - Mathf.Exp(-1f);
            Assert.Equal(1f + t * 0.4f, spray.pitch, 0.001f);
            Assert.Equal(0.5f * (1f + t * 0.4f), spray.volume, 0.001f);

            Set(launcher, "firingNapalm", false);
            Frames(50);
            Assert.Equal(0.5f, OilAccess.States.GetOrCreateValue(launcher).Ramp, 0.001f);
            Frames(60);
            Assert.Equal(0f, meter.fillAmount);
        }

        [Fact]
        public void SprayTick_AddsExtraOilWithTheRamp_WithinTheSpreadAndCap()
        {
            RocketLauncher launcher = Launcher(2);
            OilState oil = OilAccess.States.GetOrCreateValue(launcher);
            launcher.ShootNapalm();
            Assert.Single(All<Rigidbody>("Oil(Clone)"));
            oil.Ramp = 1f;
            launcher.ShootNapalm();
            Assert.Equal(7, All<Rigidbody>("Oil(Clone)").Length);
            Assert.Equal(1f, Charges.rocketNapalmFuel);
            foreach (Rigidbody shell in All<Rigidbody>("Oil(Clone)"))
            {
                Assert.Equal(150f, shell.velocity.magnitude, 0.01f);
                Assert.InRange(Vector3.Angle(Vector3.forward, shell.velocity), 0f, 60f * (1f - Mathf.Exp(-0.25f)) + 0.05f);
            }
            using (Setting(RocketLauncherConfig.OilMaxPerShot, 3)) launcher.ShootNapalm();
            Assert.Equal(10, All<Rigidbody>("Oil(Clone)").Length);
            oil.Ramp = 2f;
            using (Setting(RocketLauncherConfig.OilMaxPerShot, 0)) launcher.ShootNapalm();
            Assert.Equal(21, All<Rigidbody>("Oil(Clone)").Length);
        }
    }
}

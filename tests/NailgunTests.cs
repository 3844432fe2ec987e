/*
 * Checks the nailgun changes: magnet auto-fire and its rising sound, extra nails on burnt-out
 * shots, a burst of saws after a full-heat super saw, and groups of jumpstart plugs that share
 * their charge. The Nailgun helper builds a gun with its prefabs and fills its private fields
 * through Set, the way the game wires them. Each test then either calls a firing method directly
 * or holds Fire2 while Frames advances time. Outcomes are read from spawned objects found with
 * All, and from the AudioSource stub's play count and its last played pitch and volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Overshoot.Tests
{
    public class NailgunTests : HostTest
    {
        // A nailgun wired as the game wires it, with its prefabs and a magnet sound at volume 0.8.
        Nailgun Nailgun(int variation, bool altVersion = false)
        {
            Nailgun gun = Weapon<Nailgun>();
            gun.variation = variation;
            gun.altVersion = altVersion;
            // canShoot starts true so that the auto-fire gates are open. The gate test clears it
            // again for its "cannot shoot" case.
            Set(gun, "canShoot", true);
            Set(gun, "cc", Cam);
            Set(gun, "gc", Guns);
            Set(gun, "wc", Charges);
            Set(gun, "wid", gun.gameObject.AddComponent<WeaponIdentifier>());
            Set(gun, "targeter", Targeter);
            // Nails of variation 0 take the first name, nail0, as the burnt-out test checks.
            Set(gun, "projectileVariationTypes", new[] { "nail0", "nail1", "nail2" });
            gun.shootPoints = new[] { new GameObject("ShootPoint").transform };
            // The shoot point is set apart from the nail start at Vector3.forward, so the blast
            // test can tell which of the two a spawned object sits at.
            gun.shootPoints[0].position = new Vector3(0.3f, -0.2f, 0.5f);
            gun.zapperAttachTransform = gun.transform;
            gun.magnetShotSound = Sound(gun, "magnetShotSound", 0.8f);
            gun.magnet = Prefab<Transform>("Magnet").gameObject;
            gun.muzzleFlash2 = Prefab<AudioSource>("Flash").gameObject;
            // Both nail prefabs get a Rigidbody through Body, because the extra nails' velocity is
            // read from it.
            foreach (string name in new[] { "Nail", "HeatedNail" })
            {
                Nail nail = Prefab<Nail>(name);
                Body(nail);
                if (name == "Nail") gun.nail = nail.gameObject; else gun.heatedNail = nail.gameObject;
            }
            // The plug prefab needs a Rigidbody, a BoxCollider for the IgnoreCollision checks, and
            // an AudioSource whose volume the jumpstart test reads.
            gun.zapper = Prefab<Zapper>("Plug");
            Body(gun.zapper);
            gun.zapper.gameObject.AddComponent<BoxCollider>();
            gun.zapper.gameObject.AddComponent<AudioSource>();
            return gun;
        }

        [Fact]
        public void MagnetHeld_AutoFiresEveryInterval_HigherAndQuieterWithinABurst()
        {
            Nailgun gun = Nailgun(1);
            AudioSource sound = gun.magnetShotSound;
            // The frame right after the press plays nothing. Shots follow on later frames while
            // Fire2 stays held.
            Input.InputSource.Fire2.Press();
            Frames(1);
            Assert.Equal(0, sound.playCount);
            var heard = new List<(float pitch, float volume)>();
            for (int i = 0; i < 50; i++)
            {
                int before = sound.playCount;
                Frames(1);
                if (sound.playCount > before) heard.Add((sound.lastPlayedPitch, sound.lastPlayedVolume));
            }
            // Allowing 15 to 17 shots in 50 frames leaves room for where the firing interval falls
            // on frame edges. The magnet charge ends at 3 despite all the firing.
            Assert.InRange(heard.Count, 15, 17);
            Assert.Equal(3f, Charges.naiMagnetCharge);
            // Within a burst the pitch rises by 0.03 a shot: shot one plays at pitch 1 and volume
            // 0.8, shot two at 1.03 and 0.48, and shot 16 would play at pitch 1.45.
            Assert.Equal((1f, 0.8f), heard[0]);
            Assert.Equal(1.03f, heard[1].pitch, 0.001f);
            Assert.Equal(0.48f, heard[1].volume, 0.001f);
            Assert.Equal(1f + 0.03f * (heard.Count - 1), heard[^1].pitch, 0.001f);
            // After each play the source is back at its own pitch and volume, so the raise shows
            // only in the played values.
            Assert.Equal((1f, 0.8f), (sound.pitch, sound.volume));
        }

        [Theory]
        [InlineData("cannot shoot")]
        [InlineData("cheat combo")]
        [InlineData("input locked")]
        [InlineData("not activated")]
        [InlineData("weapon delay")]
        public void MagnetAutoFire_WaitsWhileAGateIsShut(string gate)
        {
            Nailgun gun = Nailgun(1);
            Close(gate, Get<WeaponIdentifier>(gun, "wid"));
            if (gate == "cannot shoot") Set(gun, "canShoot", false);
            Input.InputSource.Fire2.Press();
            // With any one gate shut, 30 frames of held Fire2 must not play the magnet sound even
            // once.
            Frames(30);
            Assert.Equal(0, gun.magnetShotSound.playCount);
        }

        [Fact]
        public void MagnetSound_StartsANewBurstAfterAPause_AndIsRestoredWhenAShotThrows()
        {
            Nailgun gun = Nailgun(1);
            AudioSource sound = gun.magnetShotSound;
            gun.ShootMagnet();
            // Two direct calls in a row count as one burst, so the second call plays at 1.03.
            gun.ShootMagnet();
            Assert.Equal(1.03f, sound.lastPlayedPitch, 0.001f);
            // Twenty frames without a magnet shot end the burst, and the next shot starts again at
            // pitch 1.
            Frames(20);
            gun.ShootMagnet();
            Assert.Equal(1f, sound.lastPlayedPitch);

            // With no magnet prefab the shot throws after its sound has played. It played at 0.48,
            // the second volume of the burst begun just before. The source's pitch and volume are
            // still restored despite the exception.
            gun.magnet = null;
            Assert.ThrowsAny<Exception>(() => gun.ShootMagnet());
            Assert.Equal(0.48f, sound.lastPlayedVolume, 0.001f);
            Assert.Equal((1f, 0.8f), (sound.pitch, sound.volume));
        }

        [Fact]
        public void BurntOutShot_FiresNailMultiplierNails_WithAnExtraBlast()
        {
            Nailgun gun = Nailgun(0);
            Set(gun, "burnOut", true);
            Set(gun, "currentSpread", 6f);
            gun.Shoot();
            // Extras are told apart by sourceWeapon pointing at the gun. The game's own nail is
            // the fifth.
            Nail[] extras = All<Nail>().Where(n => n.sourceWeapon == gun.gameObject).ToArray();
            Assert.Equal(5, All<Nail>().Length);
            Assert.Equal(4, extras.Length);
            foreach (Nail nail in extras)
            {
                Assert.Equal("nail0", nail.weaponType);
                // Extras start at Vector3.forward and fly at 200 along their own forward. With
                // currentSpread 6 they stay within 3.5 degrees of straight ahead.
                Assert.Equal(Vector3.forward, nail.transform.position);
                Assert.Equal(nail.transform.forward * 200f, nail.GetComponent<Rigidbody>().velocity);
                Assert.InRange(Vector3.Angle(Vector3.forward, nail.transform.forward), 0f, 3.5f);
            }
            // The shot adds one extra blast: a clone of the Flash prefab at volume 0.45 and pitch
            // 1.2, placed at the shoot point rather than where the nails start.
            AudioSource blast = All<AudioSource>("Flash(Clone)").Single();
            Assert.Equal((0.45f, 1.2f), (blast.volume, blast.pitch));
            Assert.Equal(gun.shootPoints[0].position, blast.transform.position);
        }

        [Fact]
        public void OverheatNails_NeedBurnOutAndAMultiplier_StartAtTheEyeByAWall_AndFaceTheAutoAimTarget()
        {
            Nailgun gun = Nailgun(0);
            // A shot without burnOut adds nothing. With burnOut but NailMultiplier 1, the shot
            // adds nothing either, so two shots leave two nails.
            gun.Shoot();
            Set(gun, "burnOut", true);
            using (Setting(NailgunConfig.NailMultiplier, 1)) gun.Shoot();
            Assert.Equal(2, All<Nail>().Length);

            // At unit scale, a box on layer 8 at z 0.8 spans z 0.3 to 1.3, which covers the nail
            // start at z 1. The extras then start at Vector3.zero instead.
            var wall = new GameObject("Wall") { layer = 8 };
            wall.AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0f, 0f, 0.8f);
            gun.Shoot();
            Assert.All(All<Nail>().Where(n => n.sourceWeapon != null), n => Assert.Equal(Vector3.zero, n.transform.position));
            UnityEngine.Object.Destroy(wall);

            // With auto-aim on a target, the extras face from the origin toward the aim point.
            // (10, 0, 10) seen from the origin gives the normalized (1, 0, 1), 45 degrees to the
            // side.
            foreach (Nail n in All<Nail>()) UnityEngine.Object.Destroy(n.gameObject);
            Targeter.CurrentTarget = new GameObject("Target").AddComponent<BoxCollider>();
            Targeter.IsAutoAimed = true;
            Targeter.CurrentTargetAimPosition = new Vector3(10f, 0f, 10f);
            gun.Shoot();
            Vector3 aim = new Vector3(1f, 0f, 1f).normalized;
            Assert.All(All<Nail>().Where(n => n.sourceWeapon != null), n => Assert.Equal(aim, n.transform.forward));
        }

        [Fact]
        public void SuperSawAtFullHeat_IsFollowedByABurstOfRisingSaws()
        {
            Nailgun gun = Nailgun(0, altVersion: true);
            Set(gun, "heatUp", 1f);
            // Right after the super saw only the game's own saw exists. The burst arrives over
            // later frames.
            gun.SuperSaw();
            Assert.Single(All<Nail>());
            Frames(50);
            Assert.Equal(5, All<Nail>().Length);
            // Four burst saws follow, each with multiHitAmount 3. Their flash pitches rise by
            // 0.08, from 1.08 to 1.32, and the camera shake ends at 2.
            Assert.Equal(4, All<Nail>().Count(n => n.multiHitAmount == 3));
            float[] pitches = All<AudioSource>("Flash(Clone)").Select(a => a.pitch).OrderBy(p => p).ToArray();
            Assert.Equal(new[] { 1.08f, 1.16f, 1.24f, 1.32f }, pitches.Select(p => MathF.Round(p, 3)));
            Assert.Equal(2f, Cam.cameraShaking, 0.001f);
        }

        [Fact]
        public void SawBurst_NoneBelowFullHeat_AndItEndsWithTheGun()
        {
            Nailgun gun = Nailgun(0, altVersion: true);
            // At heat 0.9 no burst follows, so only the super saw itself exists after 50 frames.
            Set(gun, "heatUp", 0.9f);
            gun.SuperSaw();
            Frames(50);
            Assert.Single(All<Nail>());
            Set(gun, "heatUp", 1f);
            gun.SuperSaw();
            Frames(15);
            // Destroying the gun 15 frames into a burst stops it. Three nails remain: the two
            // super saws and the one burst saw fired before the gun went.
            UnityEngine.Object.Destroy(gun.gameObject);
            Frames(50);
            Assert.Equal(3, All<Nail>().Length);
        }

        [Fact]
        public void JumpstartShot_FiresPlugCountPlugsThatIgnoreEachOther_AndTheNextBreaksThem()
        {
            Nailgun gun = Nailgun(2);
            // Jumpstart fires 25 plugs: the game's own, stored in currentZapper, plus 24 extras.
            gun.ShootZapper();
            Zapper[] plugs = All<Zapper>();
            Zapper own = Get<Zapper>(gun, "currentZapper");
            Zapper[] extras = plugs.Where(p => p != own).ToArray();
            Assert.Equal(25, plugs.Length);
            foreach (Zapper plug in extras)
            {
                Assert.Equal(plug.transform.forward * 100f, plug.GetComponent<Rigidbody>().velocity);
                // Each extra flies at 100 along its own forward, inside a 30-degree cone. It is
                // tied to the player's Rigidbody and its line is drawn from the gun's attach
                // transform.
                Assert.InRange(Vector3.Angle(Vector3.forward, plug.transform.forward), 0f, 30.5f);
                Assert.Same(Player.GetComponent<Rigidbody>(), plug.connectedRB);
                Assert.Same(gun.zapperAttachTransform, plug.lineStartTransform);
                Assert.Same(gun.gameObject, plug.sourceWeapon);
                Assert.Equal(0.3f, plug.GetComponent<AudioSource>().volume, 0.001f);
            }
            Collider Col(Zapper z) => z.GetComponent<Collider>();
            // Plugs of one group ignore collisions with each other. This is checked for the game's
            // plug against the first extra, and for the first extra against the last.
            Assert.True(Physics.GetIgnoreCollision(Col(own), Col(extras[0])));
            Assert.True(Physics.GetIgnoreCollision(Col(extras[0]), Col(extras[23])));

            // The next jumpstart shot destroys the whole earlier group, so Unity's overloaded ==
            // reports each old plug as null. A fresh 25 take their place.
            gun.ShootZapper();
            Assert.All(plugs, p => Assert.True(p == null));
            Assert.Equal(25, All<Zapper>().Length);
        }

        [Fact]
        public void AttachedPlugsOfAGroup_ChargeFasterAndTakeTheHighest_UnlikePlugsFiredWithTheChangeOff()
        {
            Nailgun gun = Nailgun(2);
            // A plug fired with AffectJumpstart off charges at the plain rate: 0.02 in one frame.
            using (Setting(NailgunConfig.AffectJumpstart, false)) gun.ShootZapper();
            Zapper plain = All<Zapper>().Single();
            plain.attached = true;
            Frames(1);
            Assert.Equal(0.02f, plain.charge, 0.0001f);

            gun.ShootZapper();
            Zapper[] group = All<Zapper>().Where(z => z != plain).ToArray();
            // In the new group, two plugs are attached and one of them starts at a charge of 1.
            group[0].attached = group[1].attached = true;
            group[1].charge = 1f;
            Frames(1);
            // The attached plug at 0 takes the group's highest attached charge, 1, instead of
            // growing from 0. The plug at 1 grows by 0.06, three times the plain rate. An
            // unattached plug stays at 0.
            Assert.Equal(1f, group[0].charge, 0.0001f);
            Assert.Equal(1.06f, group[1].charge, 0.0001f);
            Assert.Equal(0f, group[2].charge);
            // From 4.99, a step of 0.06 would give 5.05, but the charge stops at 5.
            group[1].charge = 4.99f;
            Frames(1);
            Assert.Equal(5f, group[1].charge);
        }
    }
}

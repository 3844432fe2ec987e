using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Overshoot.Tests
{
    /// <summary>
    /// The hosts' part: the plug-in is loaded once as the example loads it; each test then gets an
    /// empty scene with the player's singletons on one object at the origin, facing forward.
    /// </summary>
    public abstract class HostTest
    {
        static HostTest()
        {
            // A fresh working folder, so the settings file starts from the defaults.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("overshoot-tests").FullName);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        protected readonly GameObject Player;
        protected readonly CameraController Cam;
        protected readonly InputManager Input;
        protected readonly GunControl Guns;
        protected readonly WeaponCharges Charges;
        protected readonly GameStateManager GameState;
        protected readonly CameraFrustumTargeter Targeter;

        protected HostTest()
        {
            Engine.Clear();
            Player = new GameObject("Player");
            Player.AddComponent<Camera>();
            Cam = Player.AddComponent<CameraController>();
            Input = Player.AddComponent<InputManager>();
            Guns = Player.AddComponent<GunControl>();
            Charges = Player.AddComponent<WeaponCharges>();
            GameState = Player.AddComponent<GameStateManager>();
            Targeter = Player.AddComponent<CameraFrustumTargeter>();
            Rigidbody body = Player.AddComponent<Rigidbody>();
            body.isKinematic = true;
            Player.AddComponent<NewMovement>().rb = body;
        }

        protected static void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(dt);
        }

        protected static void Set(object target, string field, object value) => Traverse.Create(target).Field(field).SetValue(value);
        protected static T Get<T>(object target, string field) => Traverse.Create(target).Field(field).GetValue<T>();

        protected static T Prefab<T>(string name) where T : Component, new() =>
            Engine.MakePrefab(new GameObject(name)).AddComponent<T>();

        protected static Rigidbody Body(Component c)
        {
            Rigidbody rb = c.gameObject.AddComponent<Rigidbody>();
            rb.useGravity = false;
            return rb;
        }

        protected static T[] All<T>(string name = null) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().Where(c => name == null || c.name == name).ToArray();

        protected static AudioSource Sound(Component owner, string field, float volume = 1f)
        {
            AudioSource source = owner.gameObject.AddComponent<AudioSource>();
            source.volume = volume;
            Set(owner, field, source);
            return source;
        }

        // A weapon the player holds.
        protected T Weapon<T>() where T : MonoBehaviour, new()
        {
            var go = new GameObject(typeof(T).Name);
            Guns.currentWeapon = go;
            return go.AddComponent<T>();
        }

        // Shuts one of the gates that hold back an automatic shot.
        protected void Close(string gate, WeaponIdentifier wid)
        {
            if (gate == "cheat combo") Input.cheatMenuCombo = true;
            if (gate == "input locked") GameState.PlayerInputLocked = true;
            if (gate == "not activated") Guns.activated = false;
            if (gate == "weapon delay") wid.delay = 0.1f;
        }

        protected static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        // The Piercer (0), Marksman (1) or Sharpshooter (2), with a super beam prefab of damage 3.
        protected Revolver Revolver(int variation)
        {
            Revolver gun = Weapon<Revolver>();
            gun.gunVariation = variation;
            gun.gc = Guns;
            RevolverBeam beam = Prefab<RevolverBeam>("Beam");
            beam.damage = 3f;
            beam.bulletForce = 100;
            gun.revolverBeamSuper = beam.gameObject;
            return gun;
        }

        // Alt fire held at full charge, as the game sets it.
        protected static void Hold(Revolver gun)
        {
            gun.pierceShotCharge = 100f;
            Set(gun, "chargingPierce", true);
            Set(gun, "gunReady", true);
        }
    }
}

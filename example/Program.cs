// The start: does the hosts' part for one short session. The loader adds the plug-in to a
// GameObject, a level starts, the player holds the Piercer's alt fire at full charge for the
// seconds given (default 1), then fires the super shot.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 1f;

// The loader: Awake binds the settings and applies the patches.
new GameObject("BepInEx_Manager").AddComponent<Overshoot.Plugin>();

// A level starts.
new GameObject("StatsManager").AddComponent<StatsManager>();

// The Piercer revolver (variation 0) with its super shot's beam prefab.
GameObject beamPrefab = Engine.MakePrefab(new GameObject("RevolverBeam Super"));
RevolverBeam prefab = beamPrefab.AddComponent<RevolverBeam>();
prefab.damage = 3f;
prefab.bulletForce = 100;
Revolver piercer = new GameObject("Revolver").AddComponent<Revolver>();
piercer.revolverBeamSuper = beamPrefab;

// Alt fire held at full charge, as the game sets it.
piercer.pierceShotCharge = 100f;
Traverse.Create(piercer).Field("chargingPierce").SetValue(true);
Traverse.Create(piercer).Field("gunReady").SetValue(true);
for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++) Engine.RunFrame(0.02f);

piercer.Shoot(2);
RevolverBeam beam = UnityEngine.Object.FindObjectsOfType<RevolverBeam>().Single();
Console.WriteLine($"Super shot after {seconds.ToString(CultureInfo.InvariantCulture)} s held: " +
    $"damage {beam.damage:F2} (prefab {prefab.damage:F2}), force {beam.bulletForce} (prefab {prefab.bulletForce})");

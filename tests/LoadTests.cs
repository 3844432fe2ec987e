/*
 * Checks the plug-in as a whole: a run of the bundled example program, the config file it writes,
 * the patch count, and two global switches. The example test launches Example.dll twice in one
 * temporary folder through RunExample and reads its console output each time, editing the config
 * written by the first run before the second. The config test compares that file with every static
 * ConfigEntryBase field found by reflection, so each setting must appear once with its description
 * and default. The last two tests run inside the HostTest game: they hold or shoot a revolver and
 * add StatsManager components while Setting changes a value for one using block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Overshoot.Tests
{
    public class LoadTests : HostTest
    {
        /// <summary>
        /// Runs Example.dll under the dotnet host from the test output folder, with the working
        /// folder set to the given one, so the example's BepInEx folder and config file are created
        /// there. Standard output is read to its end before WaitForExit, which keeps a child that
        /// fills the pipe from blocking both processes.
        /// </summary>
        static string RunExample(string folder)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            using Process p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void Example_LoadsAndOverchargesTheSuperShot_AndTheNextStartUsesAnEditedSetting()
        {
            // A fresh temporary folder means the first start finds no config file and writes one,
            // with GrowthPerSecond at 100.
            string folder = Directory.CreateTempSubdirectory("overshoot-example").FullName;
            string first = RunExample(folder);
            Assert.Contains("[Info   :Overshoot] Overshoot 0.1.1 loaded.", first);
            Assert.Contains("Overshoot shot: +120 overcharge -> damage x2.20, force x2.20", first);
            // The printed +120 and x2.20 are rounded. Damage 6.61 from the prefab's 3.00 implies a
            // multiplier near 2.204, as an overcharge of about 120.4 would give: (100 + 120.4) /
            // 100.
            Assert.Contains("damage 6.61 (prefab 3.00), force 220 (prefab 100)", first);

            string file = Path.Combine(folder, "BepInEx", "config", "com.peldaria.overshoot.cfg");
            // Halving GrowthPerSecond from 100 to 50 takes the shot from +120 to +70, not +60, so
            // about 20 of the overcharge does not scale with that setting. The second run reads
            // the edited file.
            File.WriteAllText(file, File.ReadAllText(file).Replace("GrowthPerSecond = 100", "GrowthPerSecond = 50"));
            Assert.Contains("Overshoot shot: +70 overcharge", RunExample(folder));
        }

        [Fact]
        public void Awake_BindsEverySettingWithItsDescriptionAndDefault_AndAppliesEveryPatch()
        {
            // Reads the config file from the test's own working directory, so it relies on that
            // file having been written before this test runs.
            string text = File.ReadAllText(Path.Combine("BepInEx", "config", "com.peldaria.overshoot.cfg"));
            string[] sections =
            {
                "General", "Revolver - Piercer and Sharpshooter", "Revolver - Marksman", "Shotgun - Core Eject",
                "Shotgun - Chainsaw", "Nailgun - Magnet (Blue)", "Nailgun - Overheat (Red)", "Nailgun - Jumpstart (Green)",
                "Railcannon", "Rocket Launcher - Freezeframe", "Rocket Launcher - SRS Cannonball", "Rocket Launcher - Firestarter",
            };
            foreach (string section in sections) Assert.Contains("[" + section + "]", text);

            // Collects every static ConfigEntryBase field of any type in the plug-in assembly,
            // public or not. A null field would make the later e.Description and e.Key throw,
            // which fails the test.
            var entries = typeof(Plugin).Assembly.GetTypes()
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
            // Each entry is written with a description line that starts with "## " after a
            // newline, so splitting on that gives one more piece than there are entries, and the
            // two counts must match exactly.
            Assert.Equal(entries.Count, text.Split("\n## ").Length - 1);
            foreach (ConfigEntryBase e in entries)
            {
                // Bools are written in lowercase, while Convert.ToString gives True or False.
                // Other defaults use the invariant culture, so 0.5 never turns into 0,5.
                string value = e.BoxedDefault is bool b ? (b ? "true" : "false") : Convert.ToString(e.BoxedDefault, System.Globalization.CultureInfo.InvariantCulture);
                Assert.Contains("## " + e.Description + "\n", text);
                // The default-value comment must sit directly above the key's assignment line,
                // with nothing between them.
                Assert.Contains("# Default value: " + value + "\n" + e.Key + " = ", text);
            }
            // Adding or removing any Harmony patch changes this total.
            Assert.Equal(27, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void MasterSwitchOff_ChangesNothing_AndOnAgainAppliesAtOnce()
        {
            Revolver gun = Revolver(0);
            Hold(gun);
            // With the master switch off, a held full charge builds no overcharge, and the super
            // beam keeps the prefab's 3 damage.
            using (Setting(Plugin.Enabled, false))
            {
                Frames(50);
                Assert.Equal(0f, Overcharge.Get(gun).Over);
                gun.Shoot(2);
                Assert.Equal(3f, All<RevolverBeam>().Single().damage);
            }
            // One frame after the block ends, the switch is back on and the overcharge is already
            // growing, without a restart.
            Frames(1);
            Assert.True(Overcharge.Get(gun).Over > 0f);
        }

        [Fact]
        public void LevelStart_MarksTheRun_UnlessCheaterMode()
        {
            // A StatsManager gets majorUsed set as soon as it is added, marking the run. With
            // CheaterMode on, it stays false.
            Assert.True(new GameObject().AddComponent<StatsManager>().majorUsed);
            using (Setting(Plugin.CheaterMode, true))
                Assert.False(new GameObject().AddComponent<StatsManager>().majorUsed);
        }
    }
}

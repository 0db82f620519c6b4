/*
 * Checks that adding the plugin component to a game object logs its load line, attaches the HUD
 * and installs exactly the Harmony patches its assembly declares, and that destroying that object
 * removes them all. It also checks that the example host reports faulty script lines and still
 * runs the rest. Expected() derives the target set from the patch attributes, and Patched() reads
 * the live set owned by the plugin id, so the test compares the two as plain sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SolbeRel.Example;
using UnityEngine;
using Xunit;

namespace SolbeRel.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Collects every method that the assembly's patch classes aim at. A class with a
        /// TargetMethods method contributes everything that method returns. Any other class
        /// resolves the one target named by its merged attribute data, by declaring type, name and
        /// argument types. A target that can't be resolved is added as null, which the test
        /// rejects.
        /// </summary>
        static HashSet<MethodBase> Expected()
        {
            var expected = new HashSet<MethodBase>();
            foreach (Type type in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch))))
            {
                HarmonyMethod info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                MethodInfo targets = AccessTools.Method(type, "TargetMethods");
                if (targets != null) expected.UnionWith((IEnumerable<MethodBase>)targets.Invoke(null, null));
                else expected.Add(AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes));
            }
            return expected;
        }

        /// <summary>
        /// Only methods whose patch owners include the plugin id count, so patches owned by anyone
        /// else don't disturb the equality check.
        /// </summary>
        static HashSet<MethodBase> Patched() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).ToHashSet();

        [Fact]
        public void TheLoaderStartsThePluginWithEveryPatchAndUnloadingRemovesThem()
        {
            // Output is captured so the load line can be asserted, and the finally block restores
            // the original writer even when an assertion throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Host.Reset();
                var loader = new GameObject("BepInEx_Manager");
                loader.AddComponent<Plugin>();
                Assert.Contains("[Info   :zip's killfeed] zip's killfeed 1.3.1 loaded.", log.ToString());
                Assert.NotNull(loader.GetComponent<KillfeedHud>());
                HashSet<MethodBase> expected = Expected();
                Assert.DoesNotContain(null, expected);
                // The lower bound keeps the check meaningful if the attribute scan ever matched
                // far fewer classes.
                Assert.True(expected.Count >= 30);
                // Set equality means every declared target is patched and no other method carries
                // the plugin id.
                Assert.Equal(expected, Patched());
                // Destroying the loader object must unpatch everything, leaving no method owned by
                // the plugin id.
                UnityEngine.Object.Destroy(loader);
                Assert.Empty(Patched());
            }
            finally { Console.SetOut(console); }
        }

        [Fact]
        public void TheExampleHostReportsABadLineAndPlaysTheRest()
        {
            // The third script line misspells the command and the fourth gives a non-numeric
            // damage. Both are reported by their position in the script, and the lines after them
            // must still run.
            var harness = new Harness("player 0 0", "player 1 1", "shot 0 1 200", "shoot 0 1 lots", "shoot 0 1 200", "show");
            string output = harness.Output.ToString();
            Assert.Contains("line 3: unknown command 'shot'", output);
            Assert.Contains("line 4: bad arguments for 'shoot' ('lots' is not a number); usage: shoot <attacker> <victim> <damage>", output);
            // The screen from the final show line must still list both players, which proves that
            // play continued past the two errors.
            Assert.Contains(Script.Screen(), line => line.Contains("\"PLAYER 1\"") && line.Contains("\"PLAYER 2\""));
        }
    }
}

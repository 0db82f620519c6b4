using System.IO;
using SolbeRel.Example;

namespace SolbeRel.Tests
{
    /// <summary>A fresh world with the plug-in loaded as the loader does, driven by example-host commands.</summary>
    internal sealed class Harness
    {
        internal readonly StringWriter Output = new StringWriter();
        internal readonly Script Script;

        internal Harness(params string[] lines)
        {
            // Each test starts from the default settings: a setting changed by an earlier test is saved in this file.
            if (File.Exists(World.ConfigPath)) File.Delete(World.ConfigPath);
            Script = new Script(Output);
            Play(lines);
        }

        internal Harness Play(params string[] lines)
        {
            Script.Run(lines);
            return this;
        }

        internal static CombatStats Stats(int id) => CombatTracker.Ledger.Get(id);
    }
}

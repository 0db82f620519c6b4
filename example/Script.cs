/*
 * Turns lines of text into calls on the Script's command methods. The constructor finds every
 * method marked with CommandAttribute by reflection, files it under the first word of its usage,
 * and then starts the World. Execute splits a line into words, looks up the first and invokes the
 * method with the rest. Int, Float and Word throw the exceptions Execute reports as bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SolbeRel.Example
{
    /// <summary>Marks a script command: its name is the first word of the usage.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class CommandAttribute : Attribute
    {
        internal readonly string Usage;
        internal CommandAttribute(string usage) { Usage = usage; }
    }

    /// <summary>
    /// Runs script lines against the world. Commands are the [Command] methods of this partial
    /// class, one file per area.
    /// </summary>
    internal sealed partial class Script
    {
        private readonly TextWriter output;
        private readonly Dictionary<string, (string Usage, MethodInfo Method)> commands = new Dictionary<string, (string, MethodInfo)>();
        private bool quit;

        internal Script(TextWriter output)
        {
            this.output = output;
            foreach (MethodInfo method in typeof(Script).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                CommandAttribute command = method.GetCustomAttribute<CommandAttribute>();
                // A later method with the same first word replaces an earlier one.
                if (command != null) commands[command.Usage.Split(' ')[0]] = (command.Usage, method);
            }
            World.Start();
        }

        internal void Run(IEnumerable<string> lines)
        {
            int number = 0;
            foreach (string line in lines)
            {
                number++;
                // Stops at the first line for which Execute returns false.
                if (!Execute(line, number)) break;
            }
        }

        /// <summary>Runs one line; false once the script has quit.</summary>
        internal bool Execute(string line, int number = 0)
        {
            string text = line.Trim();
            if (quit) return false;
            // Blank lines and # comments return true, so they never end a run.
            if (text.Length == 0 || text.StartsWith("#")) return true;
            // A null separator splits on any whitespace, and runs of whitespace give no empty
            // words.
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string where = number > 0 ? "line " + number + ": " : "";
            // Names are looked up lower-cased, so "SHOW" runs show, while a usage that starts with
            // a capital letter can never be reached.
            if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
            {
                output.WriteLine(where + "unknown command '" + words[0] + "'");
                return true;
            }
            try
            {
                command.Method.Invoke(this, new object[] { words.Skip(1).ToArray() });
            }
            catch (TargetInvocationException e) when (e.InnerException is FormatException || e.InnerException is ArgumentException || e.InnerException is IndexOutOfRangeException)
            {
                // Only format, argument and index errors thrown inside the command are reported,
                // and the run goes on. Any other exception propagates out of Execute.
                output.WriteLine(where + "bad arguments for '" + words[0] + "' (" + e.InnerException.Message + "); usage: " + command.Usage);
            }
            return !quit;
        }

        private static int Int(string[] args, int index)
        {
            // Argument numbers in messages count from 1, so a missing index 2 reads "missing
            // argument 3".
            if (index >= args.Length) throw new ArgumentException("missing argument " + (index + 1));
            if (!int.TryParse(args[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) throw new FormatException("'" + args[index] + "' is not a whole number");
            return value;
        }

        private static float Float(string[] args, int index)
        {
            if (index >= args.Length) throw new ArgumentException("missing argument " + (index + 1));
            if (!float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) throw new FormatException("'" + args[index] + "' is not a number");
            return value;
        }

        private static string Word(string[] args, int index)
        {
            if (index >= args.Length) throw new ArgumentException("missing argument " + (index + 1));
            return args[index];
        }
    }
}

/*
 * Commands that read and change the plug-in's settings through its mod menu or its settings file,
 * reload it, drive game modes and scenes, and print totals and live textures. Menu and set open a
 * fresh copy of the menu through OpenMenu, work on its MenuControl children and then destroy it.
 * Number prints values with at most two decimals in invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SolbeRel.Example
{
    internal sealed partial class Script
    {
        [Command("menu")]
        private void Menu(string[] args)
        {
            GameObject menu = OpenMenu(out ModMenu entry);
            output.WriteLine("menu '" + entry.Name + "':");
            foreach (MenuControl c in menu.GetComponentsInChildren<MenuControl>())
            {
                // A toggle shows on or off depending on whether its value is non-zero. A slider
                // shows its value and range, e.g. "5 (0..10, whole)"; other kinds show no value.
                string value = c.Kind == MenuControlKind.Toggle ? (c.Value != 0 ? "on" : "off") : c.Kind == MenuControlKind.Slider ? Number(c.Value) + " (" + Number(c.MinValue) + ".." + Number(c.MaxValue) + (c.WholeNumbers ? ", whole" : "") + ")" : "";
                output.WriteLine("  " + c.Kind.ToString().ToLowerInvariant() + "  " + c.Label + (value.Length > 0 ? "  = " + value : ""));
            }
            UnityEngine.Object.Destroy(menu);
        }

        [Command("set <control label or its start> <value|on|off>")]
        private void Set(string[] args)
        {
            // Every word but the last forms the label, so labels may hold spaces: "set Show feed
            // on" looks for a control starting with "Show feed".
            string label = string.Join(" ", args.Take(args.Length - 1));
            // Fails unless there are at least two words, a label and a value.
            Word(args, 1);
            string word = args[args.Length - 1].ToLowerInvariant();
            // on and off stand for 1 and 0; any other last word must be a number.
            float value = word == "on" ? 1f : word == "off" ? 0f : Float(args, args.Length - 1);
            GameObject menu = OpenMenu(out _);
            try
            {
                // The first non-text control whose label starts with the words, ignoring case,
                // wins. A short start may therefore pick an earlier control.
                MenuControl control = menu.GetComponentsInChildren<MenuControl>().FirstOrDefault(c => c.Kind != MenuControlKind.Text && c.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no control '" + label + "'");
                control.Set(value);
                output.WriteLine("set " + control.Label + " = " + (control.Kind == MenuControlKind.Toggle ? (control.Value != 0 ? "on" : "off") : Number(control.Value)));
            }
            finally { UnityEngine.Object.Destroy(menu); }
        }

        [Command("config [<section> <key> <value>]")]
        private void Config(string[] args)
        {
            if (args.Length == 0)
            {
                output.WriteLine("--- " + World.ConfigPath + " ---");
                foreach (string line in File.Exists(World.ConfigPath) ? File.ReadAllLines(World.ConfigPath) : new string[0])
                    if (line.Length > 0) output.WriteLine("  " + line);
                return;
            }
            // Needs at least three words: the first is the section, the last is the value and the
            // words between form the key. For example, "config HUD Feed size 3" writes Feed size =
            // 3 under [HUD].
            Word(args, 2);
            string key = string.Join(" ", args.Skip(1).Take(args.Length - 2)), value = args[args.Length - 1];
            World.WriteConfig(args[0], key, value);
            output.WriteLine("wrote " + key + " = " + value + " in [" + args[0] + "]");
        }

        [Command("reload [defaults]")]
        private void Reload(string[] args)
        {
            // The check is case-sensitive, so only lower-case defaults is accepted.
            if (args.Length > 0 && Word(args, 0) != "defaults") throw new ArgumentException("'" + args[0] + "' is not 'defaults'");
            // The settings file is deleted first, so the reload finds none.
            if (args.Length > 0) File.Delete(World.ConfigPath);
            World.Reload();
            output.WriteLine("plug-in reloaded" + (args.Length > 0 ? " without a settings file" : ""));
        }

        [Command("start")]
        private void Start(string[] args)
        {
            output.WriteLine("GameStart hook: " + GameModeManager.TriggerHook("GameStart") + " ran");
        }

        [Command("startgame")]
        private void StartGame(string[] args)
        {
            output.WriteLine("arms race StartGame while " + (GameManager.instance.isPlaying ? "playing" : "not playing"));
            World.Mode.StartGame();
        }

        [Command("scene <name>")]
        private void Scene(string[] args)
        {
            SceneManager.LoadScene(Word(args, 0));
            output.WriteLine("scene " + args[0] + " loaded");
        }

        [Command("rematch")]
        private void Rematch(string[] args)
        {
            World.Mode.ResetMatch();
            output.WriteLine("arms race rematch");
        }

        [Command("sandbox")]
        private void Sandbox(string[] args)
        {
            new GameObject("Sandbox").AddComponent<GM_Test>();
            Host.Frame();
            output.WriteLine("sandbox started");
        }

        [Command("removeplayers")]
        private void RemovePlayers(string[] args)
        {
            PlayerManager.instance.RemovePlayers();
            output.WriteLine("players removed");
        }

        /// <summary>Each present player's match totals from the plug-in's ledger, and how many builds it has cached.</summary>
        [Command("totals")]
        private void Totals(string[] args)
        {
            // The ledger comes from World.Internal by the two names given. The cast fails at run
            // time if something of another type comes back.
            var ledger = (CombatLedger)World.Internal("CombatTracker", "Ledger");
            var players = PlayerManager.instance.players.Where(p => p).OrderBy(p => p.playerID).ToList();
            output.WriteLine("totals (kills/final blows/deaths/dealt/received): " + (players.Count == 0 ? "no players" : string.Join(", ", players.Select(p =>
            {
                CombatStats s = ledger.Get(p.playerID);
                // Damage totals are cast to float for Number, so 12.5 prints as 12.5 and 40 as 40.
                return p.playerID + " " + s.Kills + "/" + s.FinalBlows + "/" + s.Deaths + "/" + Number((float)s.DamageDealt) + "/" + Number((float)s.DamageReceived);
            }))) + "; builds cached: " + World.CachedBuilds());
        }

        /// <summary>Live textures by name (with a count when more than one).</summary>
        [Command("textures")]
        private void Textures(string[] args)
        {
            // Textures are grouped by name, sorted, and given xN when a name is shared; two named
            // Shadow give "Shadow x2".
            var groups = UnityEngine.Object.FindObjectsOfType<Texture>().GroupBy(t => t.name).OrderBy(g => g.Key).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : ""));
            output.WriteLine("textures: " + string.Join(", ", groups));
        }

        /// <summary>The last menu registered under the plug-in's name, opened as its button does.</summary>
        internal static GameObject OpenMenu(out ModMenu entry)
        {
            // When several menus share the plug-in's display name, the last one registered is
            // used. If there is none, an ArgumentException is raised and reported as bad
            // arguments.
            entry = Unbound.Menus.LastOrDefault(m => m.Name == Plugin.DisplayName) ?? throw new ArgumentException("no menu '" + Plugin.DisplayName + "' registered");
            return entry.Open();
        }

        private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

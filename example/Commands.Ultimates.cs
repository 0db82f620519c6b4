/*
 * Commands that give players the companion mod's ultimates and test how it reads damage, healing
 * and input. UltimateFlags names the Is fields each variant turns on, and Ult sets all of them by
 * reflection. UltHit builds a one-shot projectile hit carrying the companion's damage origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZipsUltimates;

namespace SolbeRel.Example
{
    /// <summary>
    /// The companion mod "zip's ults": its assembly is loaded by the first of these commands, and the
    /// plug-in finds it by reflection within 3 seconds.
    /// </summary>
    internal sealed partial class Script
    {
        /// <summary>Each ultimate's family flag and variant flag on the controller.</summary>
        private static readonly Dictionary<string, string[]> UltimateFlags = new Dictionary<string, string[]>
        {
            ["kaboom-bitch"] = new[] { "IsArsenal", "IsLauncher" }, ["real-fucking-gun"] = new[] { "IsArsenal" },
            ["dont-miss-now"] = new[] { "IsGuard", "IsFortress" }, ["spiky-defense"] = new[] { "IsGuard" },
            ["stop-right-there"] = new[] { "IsVeil", "IsTimeStop" }, ["invisibility"] = new[] { "IsVeil" },
            ["peek-a-boom"] = new[] { "IsPeek", "IsPeekBoom" }, ["peek-a-boo"] = new[] { "IsPeek" },
            ["orbital-cannon"] = new[] { "IsStrike", "IsOrbital" }, ["heat-seeking-missiles"] = new[] { "IsStrike" },
            ["raining-death"] = new[] { "IsRain", "IsRainingDeath" }, ["raining-bullets"] = new[] { "IsRain" },
            ["ground-zero-supernova"] = new[] { "IsSupernova" }, ["ground-zero-nuke"] = new string[0]
        };

        private static UltimateController Controller(Player player)
        {
            // Returns the player's controller, or adds one when none is found, so ult and overheal
            // also work on a player without one.
            return player.GetComponent<UltimateController>() ?? player.gameObject.AddComponent<UltimateController>();
        }

        [Command("ult <id> <variant> <charge>")]
        private void Ult(string[] args)
        {
            Player player = World.Find(Int(args, 0));
            // Variant names are matched exactly as typed; the error lists all known names.
            if (!UltimateFlags.TryGetValue(Word(args, 1), out string[] flags)) throw new ArgumentException("no ultimate '" + args[1] + "'; one of " + string.Join(", ", UltimateFlags.Keys));
            float charge = Float(args, 2);
            UltimateController controller = Controller(player);
            // Every public field whose name starts with Is is set, and is true only when the
            // variant lists it, so flags left by an earlier variant are cleared. The last entry
            // lists none and therefore clears them all.
            foreach (var field in typeof(UltimateController).GetFields().Where(f => f.Name.StartsWith("Is"))) field.SetValue(controller, flags.Contains(field.Name));
            controller.HasUltimate = true;
            controller.State.Charge = charge;
        }

        [Command("ulthit <attacker> <victim> <damage> [supernova]")]
        private void UltHit(string[] args)
        {
            Player attacker = World.Find(Int(args, 0)), victim = World.Find(Int(args, 1));
            float damage = Float(args, 2);
            if (args.Length > 3 && args[3] != "supernova") throw new ArgumentException("'" + args[3] + "' is not supernova");
            // The ultimate's blast: a hit whose weapon carries the companion's damage origin.
            GameObject blast = new GameObject("Ultimate blast");
            // SupernovaPrimary is set whenever a fourth word is given, and the check above allows
            // that word only as lower-case supernova.
            blast.AddComponent<UltimateDamageOrigin>().SupernovaPrimary = args.Length > 3;
            ProjectileHit hit = blast.AddComponent<ProjectileHit>();
            hit.ownPlayer = attacker;
            // The blast object is its own weapon, so the hit's weapon carries the damage origin
            // added above.
            hit.ownWeapon = blast;
            hit.damage = damage;
            Vector2 flight = victim.transform.position - attacker.transform.position;
            // Flight runs from the hitting player to the victim. With the hitter at (0, 0) and the
            // victim at (3, 4), flight is (3, 4), the normal is (-0.6, -0.8) and the velocity is
            // (24, 32).
            hit.RPCA_DoHit(victim.transform.position, -flight.normalized, flight.normalized * 40f, victim.data.view.ViewID);
            UnityEngine.Object.Destroy(blast);
        }

        [Command("overheal <id> <amount>")]
        private void Overheal(string[] args)
        {
            Controller(World.Find(Int(args, 0))).Overheal = Float(args, 1);
        }

        /// <summary>The player holds fire (left mouse button) while the companion reads it three ways.</summary>
        [Command("ultpoll <id>")]
        private void UltPoll(string[] args)
        {
            Player player = World.Find(Int(args, 0));
            UltimateController controller = player.GetComponent<UltimateController>() ?? throw new ArgumentException("player " + player.playerID + " has no ultimate");
            Host.SetMouse(960f, 1060f, true);
            // Both results are cleared first, so each of the three reads below starts from false.
            controller.FireHeld = controller.ArsenalInput = false;
            controller.PollInput();
            ArsenalState arsenal = new ArsenalState();
            arsenal.Fire(controller);
            ZipsUltimates.Plugin.RequestArsenalInput(controller, true);
            Host.SetMouse(960f, 1060f, false);
            output.WriteLine("player " + player.playerID + " holds fire: polled " + controller.FireHeld + ", arsenal shots " + arsenal.Shots + ", arsenal input " + controller.ArsenalInput);
        }

        /// <summary>The ULTIMATE column of the last frame (board rows start at 40 + 453) with the colour each part is drawn in.</summary>
        [Command("ultcolumn")]
        private void UltColumn(string[] args)
        {
            // Only parts drawn wholly between x 493 and 588 and below y 191 are listed. Corner
            // masks are skipped, while parts with no texture, such as text, are kept.
            foreach (Drawn d in Host.Drawn.Where(d => d.Rect.x >= 493f && d.Rect.xMax <= 588f && d.Rect.y > 191f && (d.Texture == null || !d.Texture.Contains("corner mask"))))
                output.WriteLine("  @" + Mathf.RoundToInt(d.Rect.center.y) + " " + (d.Text != null ? "\"" + d.Text + "\"" : "[" + d.Texture + "]") + " " + Hue(d.Color));
        }
    }
}

/*
 * Commands that hurt players with the map's objects, blasts, hazards and card effects, and that
 * feed network traffic to the plug-in. Event hands World.Receive an object credit or a damage
 * hint, backdated by an optional age. sent prints and clears what went out, and feed prints each
 * new kill notice once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace SolbeRel.Example
{
    internal sealed partial class Script
    {
        [Command("crate <pusher|-1> <victim> <damage> [bullet|walk|blast] [chain]")]
        private void Crate(string[] args)
        {
            int pusher = Int(args, 0);
            // A negative pusher means no pusher. The mode word defaults to bullet and is passed
            // lower-cased without a check, and chain counts only as the fifth word.
            World.CrateHit(pusher < 0 ? null : World.Find(pusher), World.Find(Int(args, 1)), Float(args, 2), args.Length > 3 ? args[3].ToLowerInvariant() : "bullet", args.Length > 4 && args[4].ToLowerInvariant() == "chain");
        }

        [Command("break <breaker> <victim> <damage> [shelf|post]")]
        private void Break(string[] args)
        {
            // Only post picks the post; any other fourth word, or none at all, means the shelf.
            World.Break(World.Find(Int(args, 0)), World.Find(Int(args, 1)), Float(args, 2), args.Length > 3 && args[3].ToLowerInvariant() == "post");
        }

        [Command("push <attacker> <victim>")]
        private void Push(string[] args)
        {
            Player victim = World.Find(Int(args, 1));
            World.Blast(World.Find(Int(args, 0)), victim.transform.position + new Vector3(0f, -.5f, 0f), 2000f, .8f);
        }

        [Command("hazard <victim> <damage>")]
        private void Hazard(string[] args)
        {
            World.Hazard(World.Find(Int(args, 0)), Float(args, 1));
        }

        [Command("effect <attacker> <victim> <card name>")]
        private void Effect(string[] args)
        {
            Word(args, 2);
            World.Effect(World.Find(Int(args, 0)), World.Find(Int(args, 1)), World.Card(string.Join(" ", args.Skip(2))));
        }

        /// <summary>
        /// Object credit for the map's first crate, or a damage hint followed by the victim's hit as it
        /// arrives from the victim's client (no attacker). Causes by name or number; age backdates the send time.
        /// </summary>
        [Command("event <sender actor> object <player> [cause] [age] | event <sender actor> hint <victim> <actor> <cause> <damage> [age]")]
        private void Event(string[] args)
        {
            int sender = Int(args, 0);
            string kind = Word(args, 1).ToLowerInvariant();
            if (kind == "object")
            {
                int key = World.Crate(0).GetComponent<PhotonView>().ViewID;
                // The key is the first crate's view id with a "view:" prefix, and the cause
                // defaults to PhysicsObject. The send time is PhotonNetwork.Time minus the age, so
                // at 100 with age 2.5 it is 97.5.
                World.Receive(sender, 0, "view:" + key, Int(args, 2), (int)(args.Length > 3 ? Cause(args, 3) : DeathCause.PhysicsObject), PhotonNetwork.Time - (args.Length > 4 ? Float(args, 4) : 0f));
            }
            else if (kind == "hint")
            {
                Player victim = World.Find(Int(args, 2));
                float damage = Float(args, 5);
                Vector2 at = victim.transform.position;
                World.Receive(sender, 1, victim.playerID, Int(args, 3), (int)Cause(args, 4), at.x, at.y, damage, "", PhotonNetwork.Time - (args.Length > 6 ? Float(args, 6) : 0f));
                // After the hint, the victim takes the damage straight down with no other player
                // as its source.
                victim.data.healthHandler.DoDamage(new Vector2(0f, -damage), at, Color.white);
            }
            else throw new ArgumentException("'" + args[1] + "' is neither object nor hint");
        }

        private static DeathCause Cause(string[] args, int index)
        {
            // Causes parse by name, ignoring case, or by number, since Enum.TryParse also accepts
            // digits.
            if (!Enum.TryParse(Word(args, index), true, out DeathCause cause)) throw new ArgumentException("no cause '" + args[index] + "'");
            return cause;
        }

        [Command("sent")]
        private void Sent(string[] args)
        {
            foreach (var e in PhotonNetwork.SentEvents)
                output.WriteLine("sent: " + string.Join(" ", ((object[])e.CustomData).Select(o => o is IFormattable f ? f.ToString("0.##", CultureInfo.InvariantCulture) : o)));
            // Clearing means each sent shows only what went out since the previous one.
            PhotonNetwork.SentEvents.Clear();
        }

        /// <summary>
        /// Notices that feed has already printed, kept for the life of the script.
        /// </summary>
        private readonly HashSet<object> fed = new HashSet<object>();

        /// <summary>The kill notices the plug-in's HUD added since the last feed, oldest first, with each kill's cause.</summary>
        [Command("feed")]
        private void Feed(string[] args)
        {
            Component hud = World.Loader ? World.Loader.GetComponent("KillfeedHud") : null;
            if (!hud) return;
            IList notices = (IList)hud.GetType().GetField("notices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hud);
            // The list is walked in reverse so the oldest notice prints first. fed.Add is true
            // only for a notice not seen before, so each one prints once.
            foreach (object n in notices.Cast<object>().Reverse().Where(fed.Add))
            {
                Func<string, object> field = name => n.GetType().GetField(name).GetValue(n);
                output.WriteLine("feed: " + field("Killer") + " killed " + field("Victim") + " (" + ((KillEvent)field("Event")).Cause + ")");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SolbeRel.Example;
using UnityEngine;
using Xunit;
using ZipsUltimates;

namespace SolbeRel.Tests
{
    public class UltimateTests
    {
        /// <summary>
        /// The game loads every mod's assembly at start, so the companion is in the process before the plug-in's first
        /// lookup. Loaded later, it would be found only after a failed lookup's retry time, which each fresh world's
        /// clock (restarting at 0) may not reach.
        /// </summary>
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void LoadCompanion() => _ = typeof(UltimateController).Assembly;
#pragma warning restore CA2255

        static readonly string[] Variants = { "kaboom-bitch", "real-fucking-gun", "dont-miss-now", "spiky-defense", "stop-right-there", "invisibility", "peek-a-boom",
            "peek-a-boo", "orbital-cannon", "heat-seeking-missiles", "raining-death", "raining-bullets", "ground-zero-supernova", "ground-zero-nuke" };

        /// <summary>What the last frame drew in the board's ULTIMATE column, top to bottom.</summary>
        static List<Drawn> Column() => Host.Drawn.Where(d => d.Rect.x >= 493 && d.Rect.xMax <= 588 && d.Rect.y > 191 && (d.Texture == null || !d.Texture.Contains("corner mask"))).ToList();

        static string Pixels(Texture image) => Convert.ToBase64String(((Texture2D)image).GetPixels32().SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray());

        static bool Gold(Color c) => (c.r, c.g, c.b) == (1f, .82f, .35f);

        [Fact]
        public void TheUltimateColumnShowsTheChargeRingPercentAndIconOfEachVariant()
        {
            var harness = new Harness("player 0 0", "player 1 1", "player 2 1", "ult 0 ground-zero-nuke 100", "ult 1 orbital-cannon 42.7", "key Tab down");
            Assert.Contains(Host.Drawn, d => d.Text == "ULTIMATE");
            List<Drawn> column = Column();
            Assert.Equal(new[] { "100%", "42%", "—" }, column.Where(d => d.Text != null).Select(d => d.Text));
            Assert.Equal(new[] { "Zip ultimate progress 100", "Zip ultimate symbol ground-zero-nuke", "Zip ultimate progress 43", "Zip ultimate symbol orbital-cannon" },
                column.Where(d => d.Texture != null).Select(d => d.Texture));
            // Full charge is gold, ring and percent; below it they take the row's team tint.
            Assert.All(column.Take(3).Where(d => d.Texture != "Zip ultimate symbol ground-zero-nuke"), d => Assert.True(Gold(d.Color)));
            Assert.All(column.Skip(3).Take(3).Where(d => d.Text != null || d.Texture.Contains("progress")), d => Assert.False(Gold(d.Color)));

            // Each of the 14 variants gets its own icon, painted by the companion.
            var icons = new HashSet<string>();
            foreach (string variant in Variants)
            {
                harness.Play("ult 1 " + variant + " 50", "key Tab down");
                Drawn icon = Column().First(d => d.Texture == "Zip ultimate symbol " + variant);
                icons.Add(Pixels(icon.Image));
            }
            Assert.Equal(14, icons.Count);
            // A charge above 100 reads as full.
            harness.Play("ult 1 raining-death 130", "key Tab down");
            Assert.Contains(Column(), d => d.Text == "100%" && Gold(d.Color));
        }

        [Fact]
        public void AnUltimateKillIsCreditedAsUltimateDamageWithItsIconInTheFeed()
        {
            var harness = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 1", "ult 0 orbital-cannon 100");
            var feed = new List<KillEvent>();
            CombatTracker.Ledger.Feed += feed.Add;
            try
            {
                harness.Play("shoot 0 1 10", "ulthit 0 1 150", "ulthit 0 2 150 supernova", "ulthit 3 0 150", "show");
            }
            finally { CombatTracker.Ledger.Feed -= feed.Add; }
            // The ultimate hit after a bullet is ultimate damage, not a bullet: cause Ultimate, the attacker's variant.
            Assert.Equal(new[] { "orbital-cannon", "ground-zero-supernova", "ultimate" }, feed.Select(e => e.UltimateId));
            Assert.All(feed, e => Assert.True(e.IsUltimate && e.Cause == DeathCause.Ultimate));
            Assert.Equal((0, 1), (feed[0].KillerId, feed[0].VictimId));
            Assert.Equal((2, 2, 200d), (Harness.Stats(0).Kills, Harness.Stats(0).FinalBlows, Harness.Stats(0).DamageDealt));
            // The feed shows a copy of the ultimate's icon; the supernova's for its primary hit, the bare ring without a controller.
            var drawn = Host.Drawn.Where(d => d.Texture == "Zip frozen notice").Select(d => Pixels(d.Image)).ToList();
            Assert.All(new[] { "orbital-cannon", "ground-zero-supernova", "ultimate" }, id => Assert.Contains(Pixels(UltimateBridge.Icon(id)), drawn));
        }

        [Fact]
        public void TheOverhealReserveHeldBeforeAHitCountsInTheLossUpToWhatWasHeld()
        {
            var harness = new Harness("player 0 0", "player 1 1", "overheal 1 50", "ulthit 0 1 80");
            // The companion's overheal took 50, health 30: both are lost.
            Assert.Equal(70f, World.Find(1).data.health);
            Assert.Equal((80d, 80d), (Harness.Stats(1).DamageReceived, Harness.Stats(0).DamageDealt));
            // 70 health and 50 reserve: a 300 hit counts as the 120 held.
            harness.Play("overheal 1 50", "shoot 0 1 300");
            Assert.Equal(200d, Harness.Stats(1).DamageReceived, 3);
            Assert.Equal(1, Harness.Stats(1).Deaths);
        }

        [Fact]
        public void TheInputGuardWithholdsMouseFireFromTheLocalPlayerWhileTheBoardIsOpenAndUnloadsWithThePlugin()
        {
            // A plug-in that installed the guard is unloaded by the next world: the reloaded one guards again.
            new Harness();
            var harness = new Harness("player 0 0", "player 1 1", "ult 0 real-fucking-gun 100", "ult 1 kaboom-bitch 100",
                "key Tab down", "ultpoll 0", "ultpoll 1", "key Tab up", "ultpoll 0");
            Assert.Equal(new[]
            {
                "player 0 holds fire: polled False, arsenal shots 0, arsenal input False",
                "player 1 holds fire: polled True, arsenal shots 1, arsenal input True",
                "player 0 holds fire: polled True, arsenal shots 1, arsenal input True"
            }, harness.Output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("player ")));
            var targets = new[] { AccessTools.Method(typeof(UltimateController), "PollInput"), AccessTools.Method(typeof(ArsenalState), "Fire"), AccessTools.Method(typeof(ZipsUltimates.Plugin), "RequestArsenalInput") };
            Assert.All(targets, m => Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(m).Owners));
            harness.Play("quit");
            Assert.All(targets, m => Assert.DoesNotContain(Plugin.Id, Harmony.GetPatchInfo(m)?.Owners ?? (IEnumerable<string>)new string[0]));
        }
    }
}

/*
 * Plays scripted matches through Harness and checks both the totals Harness.Stats reports and what
 * the feed draws on screen afterwards. Script commands add players with a team and optional name,
 * shoot, heal, revive, let time pass and render a frame with show. The helpers below read that
 * last frame: Script.Screen for notice rows, Host.Drawn for pictures, labels and their opacity.
 * Settings are changed in place, so each test builds a new Harness before it plays.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SolbeRel.Example;
using UnityEngine;
using Xunit;

namespace SolbeRel.Tests
{
    public class CombatTests
    {
        /// <summary>The feed's notices on the last screen: each row has a coloured bar at both ends.</summary>
        static List<string> Notices() => Script.Screen().Where(l => l.Contains("|cyan|") || l.Contains("|red|")).ToList();
        /// <summary>
        /// Only pictures tagged as frozen notice images count, listed in the order they were drawn;
        /// a notice's pictures appear in sequence from left to right.
        /// </summary>
        static List<Texture> Pictures() => Host.Drawn.Where(d => d.Texture == "Zip frozen notice").Select(d => d.Image).ToList();
        /// <summary>
        /// Compares by pixels, because the feed draws its own images rather than the asset objects
        /// themselves; the cast throws if a picture is not a Texture2D.
        /// </summary>
        static Color32[] Pixels(Texture texture) => ((Texture2D)texture).GetPixels32();
        /// <summary>
        /// Counts drawn text labels that match exactly, such as the VOID or HAZARD cause label, one
        /// for each notice on screen.
        /// </summary>
        static int Labels(string text) => Host.Drawn.Count(d => d.Text == text);
        /// <summary>
        /// Opacity of each matching label, used to tell a fully shown notice (1) from one that is
        /// fading.
        /// </summary>
        static float[] Alphas(string text) => Host.Drawn.Where(d => d.Text == text).Select(d => d.Color.a).ToArray();

        [Fact]
        public void ABulletKillCreditsTheKillerAndPostsANotice()
        {
            new Harness("player 0 0 Ana", "player 1 1 <Bo>", "shoot 0 1 60", "shoot 0 1 150", "wait 0.5", "show");
            // The second shot finds 40 health left: the overkill is not counted.
            Assert.Equal((100d, 1, 1, 1), (Harness.Stats(0).DamageDealt, Harness.Stats(0).FinalBlows, Harness.Stats(0).Kills, Harness.Stats(0).SoloKills));
            Assert.Equal((100d, 1), (Harness.Stats(1).DamageReceived, Harness.Stats(1).Deaths));
            string row = Assert.Single(Notices());
            Assert.StartsWith("@32,58 |cyan|", row);
            Assert.Contains("\"Ana\"", row);
            // The victim's angle brackets appear as ‹ and › in the notice row.
            Assert.Contains("\"‹Bo›\"", row);
            List<Texture> pictures = Pictures();
            // A bullet kill shows three pictures: killer portrait, bullet, victim portrait,
            // matched one by one below.
            Assert.Equal(3, pictures.Count);
            Assert.Equal(Pixels(PresentationAssets.Portrait(World.Find(0))), Pixels(pictures[0]));
            Assert.Equal(Pixels(PresentationAssets.Bullet(World.Find(0))), Pixels(pictures[1]));
            Assert.Equal(Pixels(PresentationAssets.Portrait(World.Find(1))), Pixels(pictures[2]));

            // Offline, players are numbered; a kill by the other team is red.
            new Harness("player 0 0", "player 1 1", "shoot 1 0 200", "wait 0.5", "show");
            row = Assert.Single(Notices());
            Assert.StartsWith("@32,58 |red|", row);
            // Player id 1 is the killer, shown as PLAYER 2; the victim, id 0, is PLAYER 1.
            Assert.Contains("\"PLAYER 2\"", row);
            Assert.Contains("\"PLAYER 1\"", row);
            // The bullet picture comes from the killer, player id 1.
            Assert.Equal(Pixels(PresentationAssets.Bullet(World.Find(1))), Pixels(Pictures()[1]));
        }

        /// <summary>
        /// Arms HitAgain for exactly one nested hit; it is cleared before that hit, so the nested
        /// DoDamage call does not trigger yet another.
        /// </summary>
        static bool hitAgain;
        /// <summary>
        /// Registered as a Harmony prefix on DoDamage that returns nothing, so the original call
        /// still runs after it; it reuses the outer call's attacker for the extra 30.
        /// </summary>
        static void HitAgain(HealthHandler __instance, Player damagingPlayer)
        {
            if (!hitAgain) return;
            hitAgain = false;
            __instance.DoDamage(new Vector2(0f, 30f), Vector2.zero, Color.white, null, damagingPlayer);
        }

        [Fact]
        public void ADamageCallNestedInAnotherIsCountedOnce()
        {
            var harmony = new Harmony("tests.nested");
            // The patch is global, so the finally block removes it under the same Harmony id even
            // if an assertion fails.
            harmony.Patch(AccessTools.Method(typeof(HealthHandler), "DoDamage"), new HarmonyMethod(typeof(CombatTests), nameof(HitAgain)));
            try
            {
                var h = new Harness("player 0 0", "player 1 1");
                hitAgain = true;
                // A 20 hit that deals another 30 from inside its own call: 50 in all, not 80.
                h.Play("shoot 0 1 20");
                // 100 - 20 - 30 = 50, so both hits landed exactly once.
                Assert.Equal(50f, World.Find(1).data.health);
                Assert.Equal((50d, 50d), (Harness.Stats(0).DamageDealt, Harness.Stats(1).DamageReceived));
            }
            finally { harmony.UnpatchAll("tests.nested"); }
        }

        [Fact]
        public void AnEligibleEnemyAssistsAndALoneKillerScoresASoloKill()
        {
            // Player 2 deals 30 of 100, three tenths, so it stays eligible to assist for 3 s; the
            // kill comes 1 s later. After the revive, player 0 kills alone: two kills and final
            // blows for player 0, one of them solo.
            new Harness("player 0 0", "player 1 1", "player 2 0", "shoot 2 1 30", "wait 1", "shoot 0 1 80",
                        "revive 1", "shoot 0 1 200");
            Assert.Equal((1, 0), (Harness.Stats(2).Kills, Harness.Stats(2).FinalBlows));
            Assert.Equal((2, 2, 1), (Harness.Stats(0).Kills, Harness.Stats(0).FinalBlows, Harness.Stats(0).SoloKills));
        }

        [Fact]
        public void FriendlyDamageIsReceivedButEarnsNoCredit()
        {
            new Harness("player 0 0", "player 1 1", "player 2 1", "shoot 2 1 150");
            // The teammate's 150 is received only as the 100 health the victim had, yet it still
            // counts as a death.
            Assert.Equal((100d, 1), (Harness.Stats(1).DamageReceived, Harness.Stats(1).Deaths));
            Assert.Equal((0d, 0, 0), (Harness.Stats(2).DamageDealt, Harness.Stats(2).Kills, Harness.Stats(2).FinalBlows));
            // A teammate's hit does not share the next life's kill: the enemy's kill is still solo.
            new Harness("player 0 0", "player 1 1", "player 2 1", "shoot 2 1 50", "shoot 0 1 100");
            Assert.Equal((1, 1), (Harness.Stats(0).FinalBlows, Harness.Stats(0).SoloKills));
        }

        [Fact]
        public void AFallOutOfTheMapIsAVoidDeathOfTheLastEnemyBullet()
        {
            // Player 1 falls 1 s after player 0's bullet, so player 0 earns the void kill; player
            // 2 falls with no enemy bullet, so its killer is ENVIRONMENT.
            new Harness("player 0 0", "player 1 1", "player 2 1", "shoot 0 1 20", "wait 1", "void 1", "void 2", "wait 0.5", "show");
            Assert.Equal((1, 1), (Harness.Stats(0).FinalBlows, Harness.Stats(0).Kills));
            Assert.Equal(1, Harness.Stats(2).Deaths);
            List<string> rows = Notices();
            Assert.Equal(2, rows.Count);
            // Newest notice first: player 2's fall came after player 1's.
            Assert.Contains("\"ENVIRONMENT\"", rows[0]);
            Assert.Contains("\"PLAYER 1\"", rows[1]);
            Assert.Equal(2, Labels("VOID"));
            // ENVIRONMENT has no portrait: its void icon comes first.
            List<Texture> pictures = Pictures();
            Assert.Equal(Pixels(PresentationAssets.VoidIcon), Pixels(pictures[0]));
            // The second notice has killer portrait at 2 and the void icon at 3, where a bullet
            // kill shows the bullet.
            Assert.Equal(Pixels(PresentationAssets.VoidIcon), Pixels(pictures[3]));
        }

        [Fact]
        public void VoidNeedsAFreshWarningOrAPlaceOffTheMapAndOnlyABulletEarnsIt()
        {
            var h = new Harness("player 0 0", "player 1 1", "player 2 1");
            Player enemy = World.Find(0), second = World.Find(1), third = World.Find(2);
            // An enemy's hit that is not a bullet earns no void credit.
            second.data.healthHandler.CallTakeDamage(new Vector2(0f, 10f), Vector2.zero, null, enemy);
            h.Play("void 1");
            Assert.Equal(0, Harness.Stats(0).FinalBlows);
            // The warning lasts half a second: later damage with no attacker is a hazard, credited to the latest enemy hit.
            h.Play("shoot 0 2 10");
            third.GetComponent<OutOfBoundsHandler>().RPCA_DisplayOutOfBounds(Vector2.zero);
            h.Play("wait 0.6");
            third.data.healthHandler.CallTakeDamage(new Vector2(0f, 200f), Vector2.zero);
            Assert.Equal(1, Harness.Stats(0).FinalBlows);
            // Beyond the map's edge, damage with no attacker is void even without a warning.
            h.Play("revive 2");
            third.transform.position = new Vector3(0f, -25f, 0f);
            third.data.healthHandler.CallTakeDamage(new Vector2(0f, 200f), Vector2.zero);
            h.Play("wait 0.5", "show");
            // VOID comes from player 1's fall and player 2's death off the map; HAZARD from the
            // damage after the expired warning.
            Assert.Equal((2, 1), (Labels("VOID"), Labels("HAZARD")));
        }

        [Fact]
        public void HealingIsHealthGainedAndPhoenixOrReviveStartsANewLife()
        {
            new Harness("player 0 0", "player 1 1", "player 2 1", "shoot 1 0 40", "heal 0 60");
            // The 40 hit leaves 60, so a 60 heal can only restore 40 before reaching the 100
            // maximum.
            Assert.Equal(40d, Harness.Stats(0).Healing);
            // Player 1's hits of the old lives earn no assist when player 2 makes the kills.
            new Harness("player 0 0", "player 1 1", "player 2 1", "shoot 1 0 50", "phoenix 0", "shoot 2 0 150",
                        "revive 0", "shoot 1 0 50", "revive 0", "shoot 2 0 150");
            // Both of player 2's kills are solo, and player 0 counts two deaths, one per kill: the
            // phoenix adds none.
            Assert.Equal((2, 2, 2), (Harness.Stats(2).Kills, Harness.Stats(2).FinalBlows, Harness.Stats(2).SoloKills));
            Assert.Equal((0, 2), (Harness.Stats(1).Kills, Harness.Stats(0).Deaths));
            // A dead player's heal is no healing.
            new Harness("player 0 0", "player 1 1", "shoot 1 0 200", "heal 0 50");
            Assert.Equal(0d, Harness.Stats(0).Healing);
        }

        [Fact]
        public void TheFeedKeepsItsMaximumFadesAfterItsLifetimeAndHidesWhenOff()
        {
            var h = new Harness("player 0 0", "player 1 1");
            // With at most two notices and a 2 s lifetime, the third kill pushes the oldest notice
            // out.
            Settings.MaxEntries.Value = 2;
            Settings.Duration.Value = 2f;
            h.Play("shoot 0 1 200", "revive 1", "shoot 0 1 200", "revive 1", "shoot 0 1 200", "wait 0.5", "show");
            Assert.Equal(2, Notices().Count);
            Assert.Equal(new[] { 1f, 1f }, Alphas("PLAYER 1"));
            h.Play("wait 1.65", "show");
            // Past the 2 s lifetime the notices fade out, then leave.
            Assert.Equal(2, Alphas("PLAYER 1").Count(a => a > .05f && a < .95f));
            h.Play("wait 0.2", "show");
            // At 2.35 s the fade has ended and the notices are gone.
            Assert.Empty(Notices());

            Settings.KillfeedEnabled.Value = false;
            h.Play("revive 1", "shoot 0 1 200", "wait 0.5", "show");
            Assert.Empty(Notices());
            // Turning the feed off hides notices but not scoring: this is player 0's fourth final
            // blow.
            Assert.Equal(4, Harness.Stats(0).FinalBlows);
            Settings.KillfeedEnabled.Value = true;
            h.Play("show");
            // A kill made while the feed was off is not shown once it is on again.
            Assert.Empty(Notices());
        }
    }
}

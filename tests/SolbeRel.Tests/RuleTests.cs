/*
 * Tests the scoring rules on their own, without a match: CombatLedger's kill credit, assists and
 * void or hazard blame; ClassScoring's conversion of card traits into class points; and
 * EnvironmentalCausality's record of which player set an object in motion. Ledger calls give
 * victim, attacker, damage, maximum health and time in seconds, with flags for bullet, void and
 * lethal hits; an attacker of -1 means none.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SolbeRel.Tests
{
    public class CombatLedgerRules
    {
        /// <summary>
        /// Registers players 0..3 with teams 0, 1, 1 and 2, so 1 and 2 are teammates and 3 is an
        /// enemy of everyone; every KillEvent the ledger raises is collected in order.
        /// </summary>
        static CombatLedger Ledger(out List<KillEvent> feed)
        {
            var ledger = new CombatLedger();
            var events = new List<KillEvent>();
            ledger.Feed += events.Add;
            ledger.RegisterPlayer(0, 0); ledger.RegisterPlayer(1, 1); ledger.RegisterPlayer(2, 1); ledger.RegisterPlayer(3, 2);
            feed = events;
            return ledger;
        }

        [Fact]
        public void FinalBlowKillAndSoloGoToTheOnlyEnemyAttacker()
        {
            var ledger = Ledger(out var feed);
            ledger.RecordDamage(1, 0, 40, 100, 0, bullet: true);
            // The 40 and 60 together take all 100, all from player 0, so that one kill is final
            // blow, kill and solo kill at once.
            ledger.RecordDamage(1, 0, 60, 100, 1, bullet: true, lethal: true);
            ledger.RecordDeath(1, 1);
            Assert.Equal(0, feed[0].KillerId);
            Assert.Equal(DeathCause.Bullet, feed[0].Cause);
            var killer = ledger.Get(0);
            Assert.Equal((1, 1, 1, 100d), (killer.FinalBlows, killer.Kills, killer.SoloKills, killer.DamageDealt));
            Assert.Equal((1, 100d), (ledger.Get(1).Deaths, ledger.Get(1).DamageReceived));
        }

        [Fact]
        public void AssistStaysEligibleOneSecondPerTenthOfMaxHealth()
        {
            var ledger = Ledger(out _);
            // 25 of 100 is two full tenths: eligible until 2s after the hit.
            ledger.RecordDamage(1, 3, 25, 100, 0);
            // Player 0's final blow at 2 s is exactly at the end of player 3's window, which still
            // counts.
            ledger.RecordDamage(1, 0, 80, 100, 2, lethal: true);
            ledger.RecordDeath(1, 2);
            Assert.Equal((1, 0), (ledger.Get(3).Kills, ledger.Get(3).FinalBlows));
            // The assist takes away player 0's solo kill.
            Assert.Equal(0, ledger.Get(0).SoloKills);

            ledger.RecordDamage(2, 3, 25, 100, 0);
            // At 2.5 s the 2 s window has passed, so player 3 gains no second kill.
            ledger.RecordDamage(2, 0, 80, 100, 2.5, lethal: true);
            ledger.RecordDeath(2, 2.5);
            Assert.Equal(1, ledger.Get(3).Kills);
            // A hit under a tenth never makes an assist.
            ledger.RecordDamage(3, 1, 5, 100, 0);
            ledger.RecordDamage(3, 0, 99, 100, 0, lethal: true);
            ledger.RecordDeath(3, 0);
            Assert.Equal(0, ledger.Get(1).Kills);
        }

        [Fact]
        public void VoidDeathGoesToTheLastEnemyBulletWithinThreeSeconds()
        {
            var ledger = Ledger(out var feed);
            ledger.RecordDamage(1, 0, 10, 100, 0, bullet: true);
            ledger.RecordDamage(1, 3, 10, 100, 1, bullet: true);
            // A later hit that is not a bullet does not change who gets void credit: player 3
            // fired the last bullet.
            ledger.RecordDamage(1, 0, 10, 100, 1.5);
            ledger.RecordDamage(1, -1, 200, 100, 2, isVoid: true, lethal: true);
            ledger.RecordDeath(1, 2);
            Assert.Equal((3, true, DeathCause.Void), (feed[0].KillerId, feed[0].IsVoid, feed[0].Cause));

            ledger.RecordDamage(2, 0, 10, 100, 0, bullet: true);
            // The only bullet is 3.5 s old when the void death is forced, past the 3 s limit, so
            // there is no killer.
            ledger.RecordDeath(2, 3.5, forceVoid: true);
            Assert.Equal(-1, feed[1].KillerId);
        }

        [Fact]
        public void TeammatesEarnNoCreditAndADeadLifeIgnoresLateHits()
        {
            var ledger = Ledger(out _);
            ledger.RecordDamage(2, 1, 150, 100, 0, bullet: true, lethal: true);
            ledger.RecordDeath(2, 0);
            Assert.Equal((0d, 0, 0), (ledger.Get(1).DamageDealt, ledger.Get(1).Kills, ledger.Get(1).FinalBlows));
            // Received damage is recorded as given, 150, even above the 100 maximum.
            Assert.Equal(150d, ledger.Get(2).DamageReceived);

            ledger.RecordDamage(2, 0, 30, 100, 1, lethal: true);
            // Once a life has died, a second death returns nothing and late hits count neither
            // way, until ClearLife starts the next life.
            Assert.Null(ledger.RecordDeath(2, 1));
            Assert.Equal((150d, 1, 0d), (ledger.Get(2).DamageReceived, ledger.Get(2).Deaths, ledger.Get(0).DamageDealt));
            ledger.ClearLife(2);
            ledger.RecordDamage(2, 0, 30, 100, 2);
            Assert.Equal(30d, ledger.Get(0).DamageDealt);
        }

        [Fact]
        public void HazardDeathFallsBackToTheLatestEnemyHitWithinThreeSeconds()
        {
            var ledger = Ledger(out var feed);
            ledger.RecordDamage(1, 0, 10, 100, 0);
            // With no bullet, a hazard death still goes to the latest enemy hit, here 2 s earlier.
            ledger.RecordDamage(1, -1, 200, 100, 2, lethal: true);
            ledger.RecordDeath(1, 2);
            Assert.Equal((0, DeathCause.Hazard), (feed[0].KillerId, feed[0].Cause));

            ledger.RecordDamage(2, 0, 10, 100, 0);
            ledger.RecordDamage(2, -1, 200, 100, 3.5, lethal: true);
            ledger.RecordDeath(2, 3.5);
            Assert.Equal(-1, feed[1].KillerId);
        }
    }

    public class ClassScoringRules
    {
        [Fact]
        public void PointsTruncateTowardZeroAndClampToThree()
        {
            // Small distances below a whole number still reach it, so 2.99995 gives 3 while 0.9
            // gives 0; NaN gives 0 and large values stop at ±3.
            Assert.Equal(new[] { 2, -1, 3, -3, 0, 3, 0 }, new[] { 2.7f, -1.5f, 7f, -9f, float.NaN, 2.99995f, 0.9f }.Select(ClassScoring.Points));
        }

        [Fact]
        public void CombinedClassesAreCappedAfterSumming()
        {
            // Block alone scores 2, so with improved block the sum would exceed 3 and is capped
            // there.
            var scores = ClassScoring.Score(new CardTraits { Damage = 0.45f, BulletSpeed = 1f, Ammo = 9f, ReloadPercent = 1.5f, ImprovedBlock = true, Block = true });
            Assert.Equal(1, scores[BuildClass.Damage]);
            Assert.Equal(2, scores[BuildClass.Sniper]);
            Assert.Equal(3, scores[BuildClass.Magazine]);
            Assert.Equal(3, scores[BuildClass.Block]);
            Assert.Equal(2, ClassScoring.Score(new CardTraits { Block = true })[BuildClass.Block]);
            // Negative lifesteal and regeneration push Sustain to the lower cap.
            Assert.Equal(-3, ClassScoring.Score(new CardTraits { Lifesteal = -0.9f, RegenPercent = -0.2f })[BuildClass.Sustain]);
        }
    }

    public class EnvironmentalCausalityRules
    {
        [Fact]
        public void LifetimeIsClampedAndCreditExpires()
        {
            var graph = new EnvironmentalCausality();
            // A 30 s lifetime is capped at 12 and a negative one is raised to 0, so Expires is the
            // start time plus the clamped lifetime.
            Assert.Equal(12d, graph.Remember("a", 1, DeathCause.PhysicsObject, 0, 30).Expires);
            Assert.Equal(5d, graph.Remember("b", 1, DeathCause.PhysicsObject, 5, -1).Expires);
            // A record with no player (-1) is never made.
            Assert.Null(graph.Remember("c", -1, DeathCause.PhysicsObject, 0));
            Assert.NotNull(graph.Get("a", 12));
            Assert.Null(graph.Get("a", 12.5));
            // Once found expired at 12.5, the record does not come back even for an earlier time.
            Assert.Null(graph.Get("a", 0));
        }

        [Fact]
        public void TransferIsRefusedForTheSameOriginANewerCauseAndPastTheHopLimit()
        {
            var graph = new EnvironmentalCausality();
            graph.Remember("a", 1, DeathCause.PhysicsObject, 0);
            // The transferred record keeps the player, counts one hop and becomes a chain
            // reaction.
            Assert.True(graph.Transfer("a", "b", 1));
            Assert.Equal((1, 1, DeathCause.ChainReaction), (graph.Get("b", 1).PlayerId, graph.Get("b", 1).Hops, graph.Get("b", 1).Kind));
            // Passing credit back to "a" or to itself is refused because both hold the same
            // origin.
            Assert.False(graph.Transfer("b", "a", 1));
            Assert.False(graph.Transfer("a", "a", 1));
            graph.Remember("newer", 2, DeathCause.PhysicsObject, 2);
            // An object with a cause newer than the one offered keeps its own.
            Assert.False(graph.Transfer("a", "newer", 2));

            graph.Remember("k0", 1, DeathCause.PhysicsObject, 3);
            for (int i = 0; i < 12; i++) Assert.True(graph.Transfer("k" + i, "k" + (i + 1), 3));
            Assert.Equal(12, graph.Get("k12", 3).Hops);
            // Twelve hops are allowed along the chain; a thirteenth is refused.
            Assert.False(graph.Transfer("k12", "k13", 3));
        }
    }
}

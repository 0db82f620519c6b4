/*
 * Runs scripted worlds through the example Harness to check who gets credit for a kill: physics
 * objects, chain reactions, hazards, card effects, credit and damage hints passed between clients,
 * and malformed network events. Each test builds players and actions as script lines, then
 * compares the kill-feed lines that are printed and sometimes the damage totals from
 * Harness.Stats. Later calls such as h.Play, World.Find and World.Receive act on the world the
 * earlier lines built, so the order of steps inside a test matters.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SolbeRel.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SolbeRel.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Plays a feed command and returns only the trimmed kill-feed entries, in printed order,
        /// with every other output line dropped.
        /// </summary>
        static string[] Feed(Harness h) => h.Play("feed").Output.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("feed: ")).ToArray();

        [Fact]
        public void ACrateSentByABulletAWalkOrABlastCreditsThePusherUntilItRests()
        {
            // The second crate is pushed by walking and the third by a blast, each followed by an
            // unowned crate. After one second the walked crate's victim is still credited to
            // player 0. After two seconds the blasted crate's victim goes to ENVIRONMENT, because
            // that crate has come to rest.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 1", "crate 0 1 120", "crate 0 2 50 walk", "wait 1", "crate -1 2 60",
                "crate 0 3 50 blast", "wait 2", "crate -1 3 60");
            Assert.Equal(new[] { "feed: PLAYER 1 killed PLAYER 2 (PhysicsObject)", "feed: PLAYER 1 killed PLAYER 3 (PhysicsObject)", "feed: ENVIRONMENT killed PLAYER 4 (PhysicsObject)" }, Feed(h));
            // Player 0's total counts only the damage credited to it, so the final unowned crate
            // hit adds nothing.
            Assert.Equal(250d, Harness.Stats(0).DamageDealt, 1);
        }

        [Fact]
        public void CreditPassesToAStruckBodyAndToTheBodiesABrokenSupportHeld()
        {
            // A crate struck by a bullet, a broken object and a broken post each pass player 0's
            // credit along with the ChainReaction cause.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 1", "crate 0 1 120 bullet chain", "break 0 2 120", "break 0 3 120 post");
            // Feed names are one-based, so player index v appears as PLAYER v+1; for example,
            // index 3 prints PLAYER 4.
            Assert.Equal(new[] { 1, 2, 3 }.Select(v => "feed: PLAYER 1 killed PLAYER " + (v + 1) + " (ChainReaction)"), Feed(h));
        }

        [Fact]
        public void AnUnownedHazardKillIsCreditedToWhoeverKnockedTheVictimAboutWithinThreeSeconds()
        {
            // The first victim is pushed, the second is shot for a token 10 damage and hit one
            // second later, and the third is pushed but hit after a 3.5 second wait. Only the
            // first two fall inside the three-second window and are credited to player 0.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 1", "push 0 1", "hazard 1 150", "shoot 0 2 10", "wait 1", "hazard 2 150",
                "push 0 3", "wait 3.5", "hazard 3 150");
            Assert.Equal(new[] { "feed: PLAYER 1 killed PLAYER 2 (Hazard)", "feed: PLAYER 1 killed PLAYER 3 (Hazard)", "feed: ENVIRONMENT killed PLAYER 4 (Hazard)" }, Feed(h));
        }

        [Fact]
        public void CardEffectsAndTheirCopiesAreCreditedToTheirOwnerWithTheCardsCause()
        {
            // Card names match regardless of case, so "toxic cloud" still resolves. The unknown
            // card is reported as a bad argument and spawns no effect.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 1", "player 4 1", "player 5 1",
                "effect 0 1 SAW", "effect 0 2 toxic cloud", "effect 0 3 EXPLOSIVE BULLET", "effect 0 4 POISON", "effect 0 1 NO SUCH CARD");
            Assert.Contains("bad arguments for 'effect' (no card 'NO SUCH CARD')", h.Output.ToString());
            // Damage over time started outside any card keeps its attacker, as delayed damage.
            Player victim = World.Find(5);
            DamageOverTime dot = victim.GetComponent<DamageOverTime>();
            dot.StartCoroutine(dot.DoDamageOverTime(new Vector2(0f, -150f), victim.transform.position, 1f, .25f, Color.white, null, World.Find(0)));
            h.Play("wait 1.5");
            // Index i maps to PLAYER i+2, so the final DelayedDamage entry, at index 4, is PLAYER
            // 6, the victim of the direct damage over time.
            Assert.Equal(new[] { "Saw", "ToxicCloud", "ExplosiveBullet", "Poison", "DelayedDamage" }.Select((c, i) => "feed: PLAYER 1 killed PLAYER " + (i + 2) + " (" + c + ")"), Feed(h));
        }

        [Fact]
        public void ObjectCreditAndDamageHintsAreSentByTheOwningClientAndTakenFromIt()
        {
            // Cy's crate kill is credited on the local side. The event lines deliver, as though
            // from other clients, an object credit naming Bo and a damage hint, and these supply
            // Bo's two credits.
            var h = new Harness("player 0 0 Ana", "player 1 1 Bo", "player 2 2 Cy", "player 3 2 Di", "player 4 2 Ed", "crate 0 2 120", "wait 2",
                "event 2 object 1", "crate -1 3 120", "event 5 hint 4 1 Hazard 150", "hazard 0 30", "sent");
            Assert.Equal(new[] { "feed: Ana killed Cy (PhysicsObject)", "feed: Bo killed Di (PhysicsObject)", "feed: Bo killed Ed (Hazard)" }, Feed(h));
            string[] sent = h.Output.ToString().Split('\n').Where(l => l.StartsWith("sent: ")).ToArray();
            // The first message the harness sent is an object credit keyed by the crate's view id,
            // so other clients can find the same object.
            Assert.StartsWith("sent: zip.killfeed.causes.v1 0 view:" + World.Crate(0).GetComponent<PhotonView>().ViewID + " 0 5 ", sent[0]);
            // The last message is a hint, which carries a position and damage instead of an object
            // key. Only its leading fields are compared.
            Assert.StartsWith("sent: zip.killfeed.causes.v1 1 0 -1 4 -6 0 30 ", sent.Last());
        }

        [Fact]
        public void AHintMatchesDamageWithinFourTenthsAndTheSizeToleranceFromTheSameAttackerOnly()
        {
            var h = new Harness("player 0 0", "player 1 1", "player 2 2");
            Player victim = World.Find(1);
            Vector2 at = victim.transform.position;
            // Delivers a hint stamped with the current network time right before damage at the
            // victim's position plus an offset, so the hint is fresh when the damage arrives.
            void Hit(float hint, float damage, Vector2 offset, Player attacker = null)
            {
                World.Receive(2, 1, 1, 0, (int)DeathCause.Hazard, at.x, at.y, hint, "", PhotonNetwork.Time);
                victim.data.healthHandler.DoDamage(new Vector2(0f, -damage), at + offset, Color.white, null, attacker);
            }
            Hit(40f, 41f, new Vector2(.3f, .2f));
            Hit(4f, 4.3f, Vector2.zero);
            Hit(10f, 10f, new Vector2(.5f, 0f));
            // Only the first hit's 41 damage goes to player 0. The second and third hits, which
            // differ from their hints in damage or in offset, stay uncredited.
            Assert.Equal(41d, Harness.Stats(0).DamageDealt, 3);
            // This damage already names player 2 as attacker, so the hint for player 0 is ignored:
            // player 2 gets 20 and player 0 stays at 41.
            Hit(20f, 20f, Vector2.zero, World.Find(2));
            Assert.Equal((41d, 20d), (Harness.Stats(0).DamageDealt, Harness.Stats(2).DamageDealt));
        }

        [Fact]
        public void ABadNetworkEventIsDroppedWithoutAnError()
        {
            var h = new Harness("player 0 0 Ana", "player 1 1 Bo", "player 2 2 Cy", "player 3 2 Di");
            string key = "view:" + World.Crate(0).GetComponent<PhotonView>().ViewID, tag = "zip.killfeed.causes.v1";
            double now = PhotonNetwork.Time;
            Vector2 at = World.Find(3).transform.position;
            // Each event differs from an acceptable one in a single way: event code 180, another
            // tag, a missing time, another sender, a time three seconds old, a string or
            // out-of-range number, a NaN position or a negative damage. Receiving them must not
            // throw, and none may change any credit.
            foreach (var (sender, code, data) in new (int, byte, object[])[]
            {
                (2, 180, new object[] { tag, 0, key, 1, 5, now }), (2, 179, new object[] { "other", 0, key, 1, 5, now }), (2, 179, new object[] { tag, 0, key, 1, 5 }),
                (3, 179, new object[] { tag, 0, key, 1, 5, now }), (2, 179, new object[] { tag, 0, key, 1, 5, now - 3 }), (2, 179, new object[] { tag, 0, key, 1, 1, now }),
                (2, 179, new object[] { tag, 0, key, "Bo", 5, now }), (2, 179, new object[] { tag, 0, key, 9, 5, now }), (4, 179, new object[] { tag, 1, 3, 1, 3, at.x, at.y, 150f, "", now }),
                (4, 179, new object[] { tag, 1, 3, 1, 99, at.x, at.y, 150f, "", now }), (4, 179, new object[] { tag, 1, 3, 1, 4, float.NaN, at.y, 150f, "", now }),
                (4, 179, new object[] { tag, 1, 3, 1, 4, at.x, at.y, -150f, "", now }), (2, 179, new object[] { tag, 1, 3, 1, 4, at.x, at.y, 150f, "", now }),
            })
                PhotonNetwork.ReceiveEvent(new EventData { Code = code, CustomData = data, Sender = sender });
            // If any event had been accepted, Cy's crate kill or Di's hazard kill would name a
            // player. Both naming ENVIRONMENT shows that every event was dropped.
            h.Play("crate -1 2 120");
            World.Find(3).data.healthHandler.DoDamage(new Vector2(0f, -150f), at, Color.white);
            Assert.Equal(new[] { "feed: ENVIRONMENT killed Cy (PhysicsObject)", "feed: ENVIRONMENT killed Di (Hazard)" }, Feed(h));
        }

        [Fact]
        public void AnEffectReachedFromTwoCardsIsStampedByNeitherButACopyTakesItsBulletsCause()
        {
            // The Blast prefab is spawned both by the EXPLOSIVE BULLET gun and by the gun that
            // BOMBS AWAY places, so it can't carry a single card. A spawned copy must take its
            // cause from whatever fired it.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1");
            var prefabs = new GameObject("Prefabs");
            // The container is inactive, so the prefab objects under it never run as live objects
            // in the scene.
            prefabs.SetActive(false);
            GameObject Prefab(string name) { var go = new GameObject(name); go.transform.parent = prefabs.transform; return go; }
            GameObject blast = Prefab("Blast");
            blast.AddComponent<Explosion>().damage = 150f;
            GameObject explosive = Prefab("Explosive"), bombs = Prefab("Bombs"), bomber = Prefab("Bomber");
            explosive.AddComponent<CardInfo>().cardName = "EXPLOSIVE BULLET";
            explosive.AddComponent<Gun>().objectsToSpawn = new[] { new ObjectsToSpawn { effect = blast } };
            bomber.AddComponent<Gun>().objectsToSpawn = new[] { new ObjectsToSpawn { effect = blast } };
            bombs.AddComponent<CardInfo>().cardName = "BOMBS AWAY";
            bombs.AddComponent<Block>().objectsToSpawn.Add(bomber);
            new GameObject("Cards").AddComponent<CardChoice>().cards = new[] { explosive.GetComponent<CardInfo>(), bombs.GetComponent<CardInfo>() };
            h.Play("wait 0.5");
            // A bomb fired by the BOMBS AWAY launcher carries that card, and so does its blast.
            Gun launcher = Object.Instantiate(bomber).GetComponent<Gun>();
            launcher.player = World.Find(0);
            var bomb = new GameObject("Bomb");
            bomb.AddComponent<ProjectileHit>();
            // BulletInit gives the bomb a SpawnedAttack from a launcher cloned from the BOMBS AWAY
            // gun, so the bomb carries that card.
            launcher.BulletInit(bomb);
            foreach (int victim in new[] { 1, 2 })
            {
                GameObject copy = Object.Instantiate(blast);
                copy.transform.position = World.Find(victim).transform.position;
                // The first blast copies the bomb's SpawnedAttack and is credited as BombsAway.
                // The second has only a spawner and no card, so it falls back to the Bullet cause.
                if (victim == 1) bomb.GetComponent<SpawnedAttack>().CopySpawnedAttackTo(copy);
                else copy.AddComponent<SpawnedAttack>().spawner = World.Find(0);
                copy.GetComponent<Explosion>().Explode();
            }
            Assert.Equal(new[] { "feed: PLAYER 1 killed PLAYER 2 (BombsAway)", "feed: PLAYER 1 killed PLAYER 3 (Bullet)" }, Feed(h));
        }
    }
}

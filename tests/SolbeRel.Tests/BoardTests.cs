/*
 * Drives the killfeed board, its build classifier and its picture makers through scripted Harness
 * command lines, then checks what was drawn or built. Each test builds a Harness from commands
 * such as player, shoot, card and key, may feed it more with Play, and reads the labels gathered
 * in Host.Drawn. Tests that build no Harness call Host.Reset before reading shared state. Texts,
 * Row and LabelAt find labels by text, by their order after a name or by a screen point, and
 * ClickOn turns a label into a click command at its centre. Texture checks go through Opaque,
 * which counts pixels above half alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeRel.Example;
using UnityEngine;
using Xunit;

namespace PeltaRio
{
    /// <summary>Named like the optional mod's ultimate card, which the classifier finds by type name.</summary>
    public class UltimateCard : MonoBehaviour
    {
    }
}

namespace SolbeRel.Tests
{
    public class BoardTests
    {
        // The companion's ULTIMATE column ("—" for a player without one) is left out: the tests load the companion.
        static List<string> Texts() => Host.Drawn.Where(d => d.Text != null && d.Text != "—").Select(d => d.Text).ToList();

        /// <summary>A row's labels: name, build, K / FB, deaths, cards, damage, healing, received.</summary>
        static List<string> Row(string name) => Texts().SkipWhile(t => t != name).Take(8).ToList();

        /// <summary>
        /// Returns the first drawn text whose rectangle holds the point, so where labels overlap
        /// the one drawn earlier wins; gives null when no label covers the point.
        /// </summary>
        static string LabelAt(float x, float y) => Host.Drawn.FirstOrDefault(d => d.Text != null && d.Rect.Contains(new Vector2(x, y)))?.Text;

        /// <summary>
        /// First throws if the text was never drawn. The centre is rounded to whole numbers, so a
        /// centre of (125.6, 300.2) gives "click 126 300".
        /// </summary>
        static string ClickOn(string text)
        {
            Vector2 at = Host.Drawn.First(d => d.Text == text).Rect.center;
            return "click " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.y);
        }

        /// <summary>
        /// Counts pixels with alpha over 128 of 255. The cast throws for any texture that is not a
        /// Texture2D, and GetPixels32 throws once the texture was made unreadable.
        /// </summary>
        static int Opaque(Texture texture) => ((Texture2D)texture).GetPixels32().Count(p => p.a > 128);

        [Fact]
        public void TheBoardListsTeamsAndTotalsWhileTheKeyIsHeldWithTheCursorShown()
        {
            // Players 0 and 3 share team 0, and players 1 and 2 share team 1; the rows show them
            // as PLAYER id + 1. The cursor is hidden before Tab so the test can see the board show
            // it and then restore it.
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "player 3 0", "shoot 2 3 120", "shoot 0 1 120", "cursor hide", "key Tab down");
            List<string> texts = Texts();
            Assert.Contains("ZIP'S KILLFEED  /  TEAM MATCH", texts);
            // Headers and rows must come in this order: the own team first, and inside the
            // opposition PLAYER 3 (id 2, who shot id 3) ahead of PLAYER 2 (id 1, who was
            // eliminated).
            var order = new[] { "YOUR TEAM", "PLAYER 1", "PLAYER 4", "OPPOSITION", "PLAYER 3", "PLAYER 2" }.Select(t => texts.IndexOf(t)).ToList();
            Assert.Equal(order.OrderBy(i => i), order);
            // The 120-point shot from id 0 at id 1 shows as 100 dealt in this row and as 100
            // received in PLAYER 2's row.
            Assert.Equal(new[] { "PLAYER 1", "UNCLASSIFIED", "1 / 1", "0", "0", "100", "0", "0" }, Row("PLAYER 1"));
            Assert.Equal(new[] { "PLAYER 2", "UNCLASSIFIED  /  ELIMINATED", "0 / 0", "1", "0", "0", "0", "100" }, Row("PLAYER 2"));
            Assert.True(KillfeedHud.IsOpen);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // The pause menu and the main menu each close the board, and it reopens once they go,
            // because Tab is still held.
            h.Play("escmenu on");
            Assert.False(KillfeedHud.IsOpen);
            h.Play("escmenu off", "mainmenu on");
            Assert.False(KillfeedHud.IsOpen);
            h.Play("mainmenu off");
            Assert.True(KillfeedHud.IsOpen);
            // Turning the setting off closes the board at once while Tab is still down. Releasing
            // Tab afterwards restores the hidden, locked cursor.
            Settings.ScoreboardEnabled.Value = false;
            Assert.False(KillfeedHud.IsOpen);
            h.Play("key Tab up");
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void FreeForAllNeedsMoreThanTwoSoloTeamsAndRowsSortByKillsFinalBlowsThenId()
        {
            // Player 2 assists (a kill, no final blow), player 3 finishes: 3 goes first, and 1 and 4 tie on id.
            new Harness("player 0 0", "player 1 1", "player 2 2", "player 3 3", "shoot 1 3 30", "shoot 2 3 80", "key Tab down");
            // Four players, each on a team of their own, give the free-for-all title and no
            // own-team header.
            List<string> texts = Texts();
            Assert.Contains("ZIP'S KILLFEED  /  FREE FOR ALL", texts);
            Assert.DoesNotContain("YOUR TEAM", texts);
            var rows = new[] { "FREE FOR ALL", "PLAYER 3", "PLAYER 2", "PLAYER 1", "PLAYER 4" }.Select(t => texts.IndexOf(t)).ToList();
            Assert.Equal(rows.OrderBy(i => i), rows);
            // The 30 and 80 shots add up to 110, and the row's K / FB reads 1 / 0 for the player
            // whose 30 did not finish the target.
            Assert.Equal("1 / 0", Row("PLAYER 2")[2]);

            // With only two solo teams the match still counts as a team match and keeps an
            // opposition header.
            new Harness("player 0 0", "player 1 1", "key Tab down");
            Assert.Contains("ZIP'S KILLFEED  /  TEAM MATCH", Texts());
            Assert.Contains("OPPOSITION", Texts());

            // Three teams, one of them with two players, are still not free-for-all. The other
            // teams are headed TEAM plus their team number plus one, in team order.
            new Harness("player 0 0", "player 1 1", "player 2 2", "player 3 2", "key Tab down");
            Assert.Equal(new[] { "YOUR TEAM", "TEAM 2", "TEAM 3" }, Texts().Where(t => t.StartsWith("YOUR") || t.StartsWith("TEAM ")).ToArray());
        }

        [Fact]
        public void AClickInspectsARowAndEachOpeningSelectsTheOwnPlayerAgain()
        {
            var h = new Harness("player 0 0", "player 1 1", "player 2 1", "card 2 RUBBER SHOT", "shoot 0 1 120", "key Tab down");
            h.Play(ClickOn("PLAYER 3"));
            // The probe points read the inspect panel: name and build at the top, card count and
            // state at the bottom. A single RUBBER SHOT already classes PLAYER 3 as Ricochet.
            Assert.Equal(new[] { "PLAYER 3", "RICOCHET", "1 CARDS IN BUILD", "ACTIVE" }, new[] { LabelAt(1400, 438), LabelAt(1400, 478), LabelAt(1400, 974), LabelAt(1800, 974) });
            // The ten stat values sit in two columns 254 apart and five rows 77 apart, centred on
            // y 745. For example, i = 0 probes (1370, 591), i = 5 probes (1624, 745) and i = 9
            // probes (1624, 899).
            var stats = Enumerable.Range(0, 10).Select(i => LabelAt(1370 + i % 2 * 254, 745 + (i / 2 - 2) * 77)).ToList();
            Assert.Equal(new[] { "55", "100", "40 m/s", "0%", "0 HP/s", "4", "3", "2s", "0.3s", "4s" }, stats);
            // Closing the board for 0.2 seconds and opening it again puts the selection back on
            // PLAYER 1, whose two header values both read 1.
            h.Play("key Tab up", "wait 0.2", "key Tab down");
            Assert.Equal(new[] { "PLAYER 1", "1", "1" }, new[] { LabelAt(1400, 438), LabelAt(1600, 214), LabelAt(1600, 306) });
            // PLAYER 2 took the 120 shot, so its state reads ELIMINATED instead of ACTIVE.
            h.Play(ClickOn("PLAYER 2"));
            Assert.Equal("ELIMINATED", LabelAt(1800, 974));
        }

        [Fact]
        public void CardsNameTheBuildFromFieldsOrPrintedRowsAndTheProfileIsRebuiltWhenTheyChange()
        {
            // Player 0 holds one card and player 1 holds two. BuildClassifier.For must hand back
            // the same profile object until that player's cards change.
            var h = new Harness("player 0 0", "player 1 1", "card 0 GLASS EDGE", "card 1 DRUM MAG", "card 1 BULWARK");
            Player ana = World.Find(0);
            BuildProfile before = BuildClassifier.For(ana);
            // Ties go to the earlier class: Damage over Sharpshooter, Gunner over Guardian.
            Assert.Equal(("Damage", 1, 1), (before.Name, before.Scores[BuildClass.Damage], before.Scores[BuildClass.Sniper]));
            Assert.Equal("Gunner", BuildClassifier.For(World.Find(1)).Name);
            Assert.Same(before, BuildClassifier.For(ana));
            // Adding cards must drop the cached profile, so the next For call builds a new one
            // with the extra Ricochet points.
            h.Play("card 0 RUBBER SHOT", "card 0 RUBBER SHOT");
            BuildProfile after = BuildClassifier.For(ana);
            Assert.NotSame(before, after);
            Assert.Equal(("Ricochet", 4), (after.Name, after.Scores[BuildClass.Ricochet]));
            Assert.Equal("8", after.Stats.Single(s => s.Label == "BULLET BOUNCES").Value);
            // A new player whose cards score no class stays Unclassified.
            h.Play("player 2 2", "card 2 SAW", "card 2 POISON");
            Assert.Equal("Unclassified", BuildClassifier.For(World.Find(2)).Name);
        }

        /// <summary>
        /// Builds a bare card object and lets fields add or set components on it. It then turns
        /// rows into printed stat lines, taken in pairs of stat and amount. A leading ! is stripped
        /// from the amount and marks the row as not positive, so ("Health", "!50%") becomes stat
        /// Health, amount 50%, positive false. An odd last entry is dropped by the integer halving.
        /// </summary>
        static Dictionary<BuildClass, int> Score(Action<GameObject> fields, params string[] rows)
        {
            var go = new GameObject("Card");
            CardInfo card = go.AddComponent<CardInfo>();
            fields?.Invoke(go);
            card.cardStats = Enumerable.Range(0, rows.Length / 2).Select(i => new CardInfoStat { stat = rows[i * 2], amount = rows[i * 2 + 1].TrimStart('!'), positive = !rows[i * 2 + 1].StartsWith("!") }).ToArray();
            return BuildClassifier.ScoreCard(card);
        }

        [Fact]
        public void PrintedRowsReadSignsMultipliersPercentSecondsAndTheBlockRules()
        {
            // No Harness is built here, so shared state is reset before scoring.
            Host.Reset();
            // "!" marks a row not printed as positive: an unsigned amount there is a loss.
            var rows = new (string Stat, string Amount, BuildClass Kind, int Points)[]
            {
                ("Health", "!50%", BuildClass.Health, -1), ("Health", "50%", BuildClass.Health, 1), ("Bullet speed", "×2", BuildClass.Sniper, 1),
                ("Damage", "!x0.5", BuildClass.Damage, -1), ("Damage", "+20", BuildClass.Damage, 0), ("Life-Steal", "+30%", BuildClass.Sustain, 1),
                ("Reload time", "−0.5s", BuildClass.Magazine, 1), ("Reload speed", "+50%", BuildClass.Magazine, 1), ("Reload time", "!0.5s", BuildClass.Magazine, -1),
                ("Auto block", "On", BuildClass.Block, 2), ("Block cooldown", "-25%", BuildClass.Block, 3), ("Block cooldown", "!+25%", BuildClass.Block, 2),
                ("Block cooldown", "25%", BuildClass.Block, 3), ("Blocks", "+1", BuildClass.Block, 3), ("Extra block damage", "+10%", BuildClass.Block, 2),
                ("Extra block damage", "+10%", BuildClass.Damage, 0),
            };
            // Each row is scored alone and only its expected class is checked. The Unicode minus
            // in −0.5s and the × in ×2 must be read as signs, and an unsigned +20 on Damage scores
            // 0.
            Assert.All(rows, r => Assert.True(Score(null, r.Stat, r.Amount)[r.Kind] == r.Points, r.Stat + " " + r.Amount));
            // A field beats the printed row; a Block counts for any authored change and scores 3 when improved.
            Assert.Equal(2, Score(go => go.AddComponent<Gun>().damage = 1.6f, "Damage", "-90%")[BuildClass.Damage]);
            var blocks = new Action<Block>[] { b => { }, b => b.healing = 10f, b => b.cdAdd = 1f, b => b.cdMultiplier = .8f };
            // An untouched Block scores 0, healing 10 or a longer cooldown (cdAdd 1) scores 2, and
            // a shorter cooldown (cdMultiplier 0.8) scores 3.
            Assert.Equal(new[] { 0, 2, 2, 3 }, blocks.Select(change => Score(go => change(go.AddComponent<Block>()))[BuildClass.Block]));
            // An ultimate card's rows are not read: its Block component decides.
            var ultimate = Score(go => { go.AddComponent<PeltaRio.UltimateCard>(); go.AddComponent<Block>().additionalBlocks = 1; }, "Damage", "−50%");
            Assert.Equal((3, 0), (ultimate[BuildClass.Block], ultimate[BuildClass.Damage]));
        }

        [Fact]
        public void TheBoardWithTheMouseDownStopsOnlyThisClientsMousePlayerFromFiring()
        {
            // Each fire command writes one line, so the five expected lines pair with the five
            // fire commands in order. Only the fire 0 issued after Tab opens the board is refused.
            // Player 1 and a player 0 on a controller still fire.
            var h = new Harness("player 0 0 Ana", "player 1 1 Bo", "fire 0", "key Tab down", "fire 0", "mouse down", "fire 1", "controller 0 on", "fire 0", "controller 0 off", "mouse up", "key Tab up", "fire 0");
            Assert.Equal(new[] { "player 0 fires", "player 0 does not fire", "player 1 fires", "player 0 fires", "player 0 fires" },
                h.Output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        [Fact]
        public void PortraitsAreRedrawnWhenItemsChangeAndBulletPicturesAreCachedPerPlayer()
        {
            var h = new Harness("player 0 0", "player 1 1", "wait 0.3");
            Player ana = World.Find(0);
            Texture bare = PresentationAssets.Portrait(ana);
            // The first nearly opaque pixel of player 0's bare portrait must read as orange.
            Assert.Equal("orange", Script.Hue(((Texture2D)bare).GetPixels32().Select(p => (Color)p).First(c => c.a > .9f)));
            // Equipping a visor changes the player's items, so a new portrait texture is drawn,
            // and it holds opaque blue pixels.
            h.Play("equip 0 visor", "wait 0.3");
            Texture visor = PresentationAssets.Portrait(ana);
            Assert.NotSame(bare, visor);
            Assert.Contains(((Texture2D)visor).GetPixels32(), p => p.a > 200 && Script.Hue(p) == "blue");
            // Equipping the same visor again must hand back the cached portrait object.
            h.Play("equip 0 visor", "wait 0.3");
            Assert.Same(visor, PresentationAssets.Portrait(ana));

            // Both players shoot, so each gets a bullet picture, and the two pictures are
            // different textures.
            h.Play("shoot 0 1 10", "wait 0.3", "shoot 1 0 10");
            Texture bullet = PresentationAssets.Bullet(ana);
            Assert.Equal("Kestrel native projectile trail and core", bullet.name);
            Assert.True(Opaque(bullet) > 100);
            Assert.NotSame(bullet, PresentationAssets.Bullet(World.Find(1)));
            // A card's sprite and coloured particles on the bullet make a new picture; the plain bullet's is kept.
            GameObject prefab = ana.data.weaponHandler.gun.projectiles[0].objectToSpawn;
            // The decorations are parented under the first projectile's spawned prefab, and the
            // bullet picture is expected to include them.
            var fx = new GameObject("Fx");
            fx.transform.parent = prefab.transform;
            Texture2D dot = new Texture2D(4, 4) { name = "Dot" };
            dot.SetPixels32(Enumerable.Repeat(new Color32(255, 0, 255, 255), 16).ToArray());
            // A 4-pixel square at 32 pixels per unit gives a 0.125-unit quad around its centre
            // pivot, with vertices at ±0.0625.
            fx.AddComponent<SpriteRenderer>().sprite = Sprite.Create(dot, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f), 32f);
            var embers = new GameObject("Embers");
            embers.transform.parent = fx.transform;
            // MainModule is a view, so setting startColor through this copy changes the particle
            // system itself.
            ParticleSystem.MainModule main = embers.AddComponent<ParticleSystem>().main;
            main.startColor = new ParticleSystem.MinMaxGradient(Color.green);
            h.Play("wait 0.3", "shoot 0 1 10");
            Texture2D decorated = (Texture2D)PresentationAssets.Bullet(ana);
            Assert.NotSame(bullet, decorated);
            // Both the green particles and the dot's 255, 0, 255 pixels must show; Script.Hue is
            // expected to read the dot's pixels as purple.
            Assert.All(new[] { "green", "purple" }, hue => Assert.Contains(decorated.GetPixels32(), p => p.a > 128 && Script.Hue(p) == hue));
            // Once fx is destroyed the bullet is plain again, and the earlier texture object must
            // be handed back instead of a new one.
            UnityEngine.Object.Destroy(fx);
            h.Play("wait 0.3", "shoot 0 1 10");
            Assert.Same(bullet, PresentationAssets.Bullet(ana));
        }

        [Fact]
        public void ClassAndDeathCauseIconsAreRealDistinctPictures()
        {
            // No Harness is built here, so shared state is reset first.
            Host.Reset();
            // The list holds one icon per build class, then one per special death cause, then the
            // void icon last.
            var icons = Enum.GetValues<BuildClass>().Select(PresentationAssets.Icon).ToList();
            icons.AddRange(Enum.GetValues<DeathCause>().Where(DeathIcons.IsSpecial).Select(DeathIcons.For));
            icons.Add(DeathIcons.For(DeathCause.Void));
            Assert.Same(PresentationAssets.VoidIcon, icons.Last());
            Assert.Same(DeathIcons.For(DeathCause.Saw), DeathIcons.For(DeathCause.Saw));
            // Every icon needs more than 200 pixels above half alpha, so none of them is blank.
            Assert.All(icons, icon => Assert.True(Opaque(icon) > 200));
            // Icons count as distinct by their alpha channel alone. It is encoded as Base64 text
            // so that Distinct compares contents, which means two icons of the same shape in
            // different colours would count as one.
            Assert.Equal(icons.Count, icons.Select(i => Convert.ToBase64String(((Texture2D)i).GetPixels32().Select(p => p.a).ToArray())).Distinct().Count());
        }
    }
}

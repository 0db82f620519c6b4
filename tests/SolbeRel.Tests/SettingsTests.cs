/*
 * Checks that the plug-in's settings reach everything they control: the configuration file, the
 * in-game menu, the feed's drawing, the scoreboard's switch and key, the match resets and
 * unloading. Settings change either through config commands followed by reload, or through set
 * commands and menu callbacks that apply at once; each test then plays a frame and inspects
 * Host.Drawn or Script.Screen. Match gives three kills by player 0, so three notices share the
 * killer label PLAYER 1.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SolbeRel.Example;
using UnboundLib.GameModes;
using UnboundLib.Utils.UI;
using UnityEngine;
using Xunit;

namespace SolbeRel.Tests
{
    public class SettingsTests
    {
        static readonly string[] Match = { "player 0 0", "player 1 1", "player 2 1", "player 3 1", "shoot 0 1 200", "shoot 0 2 200", "shoot 0 3 200", "wait 0.5", "show" };

        /// <summary>
        /// Controls come back in menu order, which the index-based checks below rely on.
        /// </summary>
        static MenuControl[] OpenMenu() => Script.OpenMenu(out _).GetComponentsInChildren<MenuControl>();

        /// <summary>The feed's notices on screen: one killer name label each.</summary>
        static Drawn[] Killers() => Host.Drawn.Where(d => d.Text == "PLAYER 1").ToArray();

        /// <summary>Whether a notice background (a plain fill) was drawn at that opacity.</summary>
        static bool Backdrop(float alpha) => Host.Drawn.Any(d => d.Texture == "UnityWhite" && System.Math.Abs(d.Color.a - alpha) < 1e-4f);

        /// <summary>
        /// The scoreboard is open when its title is on the last screen.
        /// </summary>
        static bool Board() => Script.Screen().Any(l => l.Contains("MATCH OVERVIEW"));

        [Fact]
        public void TheSettingsFileHoldsEveryDefaultAndReadsBackUserValuesClamped()
        {
            var harness = new Harness();
            string file = File.ReadAllText(World.ConfigPath);
            foreach (string line in new[] { "[Killfeed]", "Enabled = true", "Lifetime seconds = 6", "Maximum entries = 6", "Scale = 1", "Background opacity = 0.78", "[Scoreboard]", "Hold key = Tab" })
                Assert.Contains(line, file);
            // Both sections have their own Enabled line, Killfeed and Scoreboard.
            Assert.Equal(2, file.Split('\n').Count(l => l == "Enabled = true"));
            harness.Play("config Killfeed Lifetime seconds 30", "config Killfeed Maximum entries 0", "config Killfeed Scale 1.2", "config Scoreboard Enabled false", "config Scoreboard Hold key F1", "reload");
            // Out-of-range values are clamped on reload: a 30 s lifetime becomes 15 and 0 entries
            // becomes 1.
            Assert.Equal((15f, 1, 1.2f, false, KeyCode.F1), (Settings.Duration.Value, Settings.MaxEntries.Value, Settings.FeedScale.Value, Settings.ScoreboardEnabled.Value, Settings.ScoreboardKey.Value));
            file = File.ReadAllText(World.ConfigPath);
            Assert.Contains("Lifetime seconds = 15", file);
            // The clamped values are written back to the file.
            Assert.Contains("Maximum entries = 1", file);
        }

        [Fact]
        public void TheMenuShowsItsControlsAndEachChangesItsSettingAtOnce()
        {
            var harness = new Harness("menu");
            Assert.Contains("menu 'zip's killfeed':", harness.Output.ToString());
            MenuControl[] controls = OpenMenu();
            Assert.Equal(new[] { "Text", "Toggle", "Toggle", "Slider", "Slider", "Slider", "Slider", "Text" }, controls.Select(c => c.Kind.ToString()));
            Assert.Equal("ZIP'S KILLFEED", controls[0].Label);
            Assert.StartsWith("Final blows only in the feed.", controls[7].Label);
            Assert.Equal(new[] { "Show killfeed", "Enable scoreboard (hold Tab)", "Notification lifetime", "Visible notifications", "Killfeed scale", "Background opacity" }, controls.Skip(1).Take(6).Select(c => c.Label));
            // The sliders repeat the settings' ranges and start at their values.
            Assert.Equal(new[] { (2f, 15f, 6f), (1f, 12f, 6f), (.65f, 1.5f, 1f), (.25f, 1f, .78f) }, controls.Skip(3).Take(4).Select(c => (c.MinValue, c.MaxValue, c.Value)));
            Assert.Equal(new[] { false, true, false, false }, controls.Skip(3).Take(4).Select(c => c.WholeNumbers));

            // set finds a control by the start of its label, as "Enable" or "Background". Visible
            // notifications 3.4 becomes 3 and a scale of 9 stops at 1.5.
            harness.Play("set Show killfeed off", "set Enable off", "set Notification lifetime 9.5", "set Visible notifications 3.4", "set Killfeed scale 9", "set Background 0.4");
            Assert.Equal((false, false, 9.5f, 3, 1.5f, .4f), (Settings.KillfeedEnabled.Value, Settings.ScoreboardEnabled.Value, Settings.Duration.Value, Settings.MaxEntries.Value, Settings.FeedScale.Value, Settings.Opacity.Value));
            // The plug-in's own callback rounds a value the slider hands over unrounded.
            OpenMenu()[4].SliderChanged(4.6f);
            // 4.6 rounds to 5.
            Assert.Equal(5, Settings.MaxEntries.Value);
            Assert.Contains("Visible notifications  = 5 (1..12, whole)", harness.Play("menu").Output.ToString());
            // An unknown control name is reported as an error, not ignored.
            Assert.Contains("line 1: bad arguments for 'set' (no control 'Loudness')", harness.Play("set Loudness 3").Output.ToString());
        }

        [Fact]
        public void TheFeedFollowsItsSettingsOnTheNextFrame()
        {
            var harness = new Harness(Match);
            Assert.Equal(3, Killers().Length);
            Assert.True(Backdrop(.78f));
            harness.Play("set Visible 2", "set Killfeed scale 1.5", "set Background 0.4", "show");
            Drawn[] killers = Killers();
            // Lowering the maximum to 2 drops one of the three notices at once.
            Assert.Equal(2, killers.Length);
            // The name sits 68 canvas units into the notice, scaled about the feed's corner at (32, 30).
            Assert.Equal(32f + 68f * 1.5f, killers[0].Rect.x, 3);
            Assert.True(Backdrop(.4f));
            Assert.False(Backdrop(.78f));
            harness.Play("set Show killfeed off", "show");
            // With the feed off, nothing at all is drawn.
            Assert.Empty(Host.Drawn);
            harness.Play("set Show killfeed on", "show");
            // Notices hidden while off were kept and come back when it is on again.
            Assert.Equal(2, Killers().Length);
        }

        [Fact]
        public void TheBoardFollowsItsSwitchAndItsKey()
        {
            var harness = new Harness(Match);
            // With the scoreboard off, holding Tab opens nothing and the feed stays on screen.
            harness.Play("set Enable scoreboard off", "key Tab down", "show");
            Assert.False(KillfeedHud.IsOpen);
            Assert.False(Board());
            Assert.Equal(3, Killers().Length);
            harness.Play("set Enable scoreboard on", "show");
            // Turning the switch on while Tab is still held shows the board on the next frame.
            Assert.True(Board());
            harness.Play("key Tab up", "config Scoreboard Hold key F1", "reload", "key Tab down", "show");
            // After the key is changed to F1, Tab no longer opens the board.
            Assert.False(Board());
            harness.Play("key Tab up", "key F1 down", "show");
            Assert.True(Board());
            // The board names its current key in its hint.
            Assert.Contains(Script.Screen(), l => l.Contains("\"F1\"") && l.Contains("HOLD TO VIEW"));
        }

        [Theory]
        [InlineData("start")]
        [InlineData("scene MainMenu")]
        [InlineData("scene ONLINEMENU")]
        [InlineData("startgame")]
        [InlineData("rematch")]
        [InlineData("sandbox")]
        [InlineData("removeplayers")]
        public void EachMatchResetClearsTotalsFeedAndCachedBuilds(string reset)
        {
            var harness = new Harness("player 0 0", "player 1 1", "shoot 0 1 200", "wait 0.3", "key Tab down", "key Tab up", "show");
            Assert.Equal((1, 1), (Harness.Stats(0).FinalBlows, Harness.Stats(1).Deaths));
            Assert.Single(Killers());
            // Opening the board once cached a build for each of the two players.
            Assert.Equal(2, World.CachedBuilds());
            harness.Play(reset, "show");
            Assert.Equal((0, 0, 0d), (Harness.Stats(0).FinalBlows, Harness.Stats(1).Deaths, Harness.Stats(0).DamageDealt));
            Assert.Empty(Host.Drawn);
            // Every reset listed above also empties the build cache.
            Assert.Equal(0, World.CachedBuilds());
        }

        [Fact]
        public void OtherScenesAStartGameDuringPlayAndAnInactiveSandboxKeepTheMatch()
        {
            // The first StartGame finds no game playing and resets; the second comes during play.
            new Harness("startgame", "player 0 0", "player 1 1", "shoot 0 1 30", "scene Level01", "shoot 0 1 30", "startgame");
            // Neither another scene nor a StartGame during play reset the totals: 30 + 30 = 60.
            Assert.Equal(60d, Harness.Stats(0).DamageDealt);
            var sandbox = new GameObject("Sandbox");
            sandbox.SetActive(false);
            GM_Test mode = sandbox.AddComponent<GM_Test>();
            // Start is called directly on a game mode whose object is inactive; it leaves the
            // totals as they were.
            AccessTools.Method(typeof(GM_Test), "Start").Invoke(mode, null);
            Assert.Equal(60d, Harness.Stats(0).DamageDealt);
        }

        [Fact]
        public void UnloadingRemovesHooksSceneHandlerPatchesHudAndTextures()
        {
            var harness = new Harness("player 0 0", "player 1 1", "shoot 0 1 200", "wait 0.3", "key Tab down", "key Tab up", "show");
            static bool Made(Texture t) => t.name.StartsWith("Zip") || t.name.StartsWith("Kestrel");
            Assert.Contains(Object.FindObjectsOfType<Texture>(), Made);
            harness.Play("quit");
            // After quit, no GameStart handler is left.
            Assert.Equal(0, GameModeManager.TriggerHook("GameStart"));
            harness.Play("scene MainMenu", "player 2 1", "shoot 0 2 200", "key Tab down", "show");
            // The MainMenu scene no longer resets the totals, and player 2's death is no longer
            // counted, although player 2 did die.
            Assert.Equal((1, 100d, 0), (Harness.Stats(0).FinalBlows, Harness.Stats(0).DamageDealt, Harness.Stats(2).Deaths));
            Assert.True(World.Find(2).data.dead);
            Assert.Null(KillfeedHud.Active);
            Assert.Empty(Object.FindObjectsOfType<KillfeedHud>());
            Assert.Empty(Host.Drawn);
            // Textures named Zip or Kestrel were made by the plug-in; after quit none of them are
            // left.
            Assert.DoesNotContain(Object.FindObjectsOfType<Texture>(), Made);
        }
    }
}

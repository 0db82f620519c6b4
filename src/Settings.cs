/*
 * Binds the killfeed and scoreboard options to the BepInEx config file and builds their page in
 * the Unbound mod menu, whose controls write straight back to the same entries. Bind has to run
 * before Build, because Build reads each entry's Value when it creates the controls and the static
 * fields are null until bound. DeathCause lists the kinds of kill the rest of the plug-in can
 * attribute.
 */
using BepInEx.Configuration;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace SolbeRel;

/// <summary>
/// Categories a kill can be attributed to; Unknown comes first, so it is the enum's default value.
/// </summary>
public enum DeathCause
{
    Unknown,
    Bullet,
    Ultimate,
    Void,
    Hazard,
    PhysicsObject,
    ChainReaction,
    Saw,
    ToxicCloud,
    TimedDetonation,
    ExplosiveBullet,
    BombsAway,
    Poison,
    Parasite,
    StaticField,
    Radiance,
    Overpower,
    LifeDrain,
    DarkPower,
    DemonicPact,
    DelayedDamage,
    Supernova
}

internal static class Settings
{
    internal static ConfigEntry<bool> KillfeedEnabled;
    internal static ConfigEntry<bool> ScoreboardEnabled;
    internal static ConfigEntry<float> Duration, FeedScale, Opacity;
    internal static ConfigEntry<int> MaxEntries;
    internal static ConfigEntry<KeyCode> ScoreboardKey;

    /// <summary>
    /// Each entry is stored under its section and key, and a value already saved in the config file
    /// takes precedence over the default given here.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        KillfeedEnabled = config.Bind("Killfeed", "Enabled", true, "Show final blows at the top left of the screen.");
        // These AcceptableValueRange limits match the slider bounds in Build: lifetime 2–15
        // seconds, 1–12 entries, scale 0.65–1.5 and opacity 0.25–1.
        Duration = config.Bind("Killfeed", "Lifetime seconds", 6f, new ConfigDescription("Time before a notification leaves.", new AcceptableValueRange<float>(2f, 15f)));
        MaxEntries = config.Bind("Killfeed", "Maximum entries", 6, new ConfigDescription("Maximum visible final blows.", new AcceptableValueRange<int>(1, 12)));
        FeedScale = config.Bind("Killfeed", "Scale", 1f, new ConfigDescription("Size of the top-left killfeed.", new AcceptableValueRange<float>(.65f, 1.5f)));
        Opacity = config.Bind("Killfeed", "Background opacity", .78f, new ConfigDescription("Opacity of the red and blue notification backgrounds.", new AcceptableValueRange<float>(.25f, 1f)));
        ScoreboardEnabled = config.Bind("Scoreboard", "Enabled", true, "Allow the scoreboard while holding its key. Combat tracking and killfeed remain independent.");
        ScoreboardKey = config.Bind("Scoreboard", "Hold key", KeyCode.Tab, "Hold this key to inspect the scoreboard. Click a row to inspect that player's build.");
    }

    internal static void RegisterMenu()
    {
        // Registers the page with a cancel action that does nothing; Build fills the menu object
        // that Unbound creates for the page.
        Unbound.RegisterMenu("zip's killfeed", () => { }, Build, null, true);
    }

    internal static void Build(GameObject menu)
    {
        MenuHandler.CreateText("zip's killfeed", menu, out _, 42);
        // Each toggle and slider is seeded from its entry's current value, and its callback
        // assigns Value, so a change reaches the config entry at once.
        MenuHandler.CreateToggle(KillfeedEnabled.Value, "Show killfeed", menu, value => KillfeedEnabled.Value = value, 28, false);
        MenuHandler.CreateToggle(ScoreboardEnabled.Value, "Enable scoreboard (hold Tab)", menu, value => ScoreboardEnabled.Value = value, 28, false);
        MenuHandler.CreateSlider("Notification lifetime", menu, 24, 2, 15, Duration.Value, value => Duration.Value = value, out _, false, null, Slider.Direction.LeftToRight, false);
        // The slider reports a float, so the count is rounded to an integer by Mathf.RoundToInt,
        // which rounds halves to even: 6.4 and 6.5 give 6, and 7.5 gives 8.
        MenuHandler.CreateSlider("Visible notifications", menu, 24, 1, 12, MaxEntries.Value, value => MaxEntries.Value = Mathf.RoundToInt(value), out _, true, null, Slider.Direction.LeftToRight, false);
        MenuHandler.CreateSlider("Killfeed scale", menu, 24, .65f, 1.5f, FeedScale.Value, value => FeedScale.Value = value, out _, false, null, Slider.Direction.LeftToRight, false);
        MenuHandler.CreateSlider("Background opacity", menu, 24, .25f, 1, Opacity.Value, value => Opacity.Value = value, out _, false, null, Slider.Direction.LeftToRight, false);
        MenuHandler.CreateText("Final blows only in the feed. Kills on the scoreboard include shared eliminations. Click any player while holding the scoreboard key to inspect their build.", menu, out _, 23, false);
    }
}

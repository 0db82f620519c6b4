/*
 * BepInEx entry point that wires the killfeed into the game. Awake binds settings, starts the
 * environmental tracker, applies every Harmony patch in the assembly and adds the HUD. Start
 * registers the settings menu and a GameStart hook. Match state is reset at each game start and
 * whenever a scene whose name contains "menu" loads. Update drives the per-frame ticks, and
 * OnDestroy undoes the hooks, patches, HUD and static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SolbeRel
{
    [BepInPlugin(Id, DisplayName, Version)]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("modder.peltario", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "modder.solberel";
        public const string DisplayName = "zip's killfeed";
        public const string Version = "1.3.1";
        internal static Plugin Instance;

        private Harmony harmony;
        private KillfeedHud hud;
        /// <summary>
        /// Remembers each registered hook so OnDestroy can remove exactly those.
        /// </summary>
        private readonly Dictionary<string, Func<IGameModeHandler, IEnumerator>> hooks = new Dictionary<string, Func<IGameModeHandler, IEnumerator>>();

        private void Awake()
        {
            Instance = this;
            Settings.Bind(Config);
            EnvironmentalTracker.Start();
            // Patched under the plugin id, so UnpatchAll(Id) removes only these patches.
            harmony = new Harmony(Id);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            hud = gameObject.AddComponent<KillfeedHud>();
            SceneManager.sceneLoaded += SceneLoaded;
            Logger.LogInfo("zip's killfeed 1.3.1 loaded. Hold Tab to view the scoreboard.");
        }

        private void Start()
        {
            Settings.RegisterMenu();
            Hook("GameStart", NewMatch);
        }

        private void Hook(string key, Func<IGameModeHandler, IEnumerator> fn)
        {
            // Registering a key again replaces the stored entry, so only the last function for a
            // key is removed in OnDestroy.
            hooks[key] = fn;
            GameModeManager.AddHook(key, fn);
        }
        private IEnumerator NewMatch(IGameModeHandler handler)
        {
            CombatTracker.ResetMatch();
            if (hud != null)
                hud.ResetDisplay();
            yield break;
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Case-insensitive, so a scene named "MainMenu" becomes "mainmenu" and triggers a
            // reset.
            if (!scene.name.ToLowerInvariant().Contains("menu"))
                return;
            CombatTracker.ResetMatch();
            if (hud != null)
                hud.ResetDisplay();
        }

        private void Update()
        {
            // Called every frame in this order; NativeEffectSources throttles itself to one scan
            // per half second of unscaled time.
            CombatTracker.Tick();
            EnvironmentalTracker.Tick();
            NativeEffectSources.Tick();
            PresentationAssets.Update();
            UltimateBridge.Tick();
        }
        internal static void Warn(string message)
        {
            // Messages sent before Awake or after OnDestroy are dropped.
            if (Instance != null)
                Instance.Logger.LogWarning(message);
        }

        private void OnDestroy()
        {
            // Teardown follows setup: event and hooks first, then patches, HUD and static state.
            SceneManager.sceneLoaded -= SceneLoaded;
            foreach (KeyValuePair<string, Func<IGameModeHandler, IEnumerator>> pair in hooks)
                GameModeManager.RemoveHook(pair.Key, pair.Value);
            if (harmony != null)
                harmony.UnpatchAll(Id);
            if (hud != null)
                Destroy(hud);
            EnvironmentalTracker.Stop();
            NativeEffectSources.Dispose();
            PresentationAssets.Dispose();
            UltimateBridge.Dispose();
            DeathIcons.Dispose();
            // Cleared only when it still points to this instance.
            if (Instance == this)
                Instance = null;
        }
    }
}

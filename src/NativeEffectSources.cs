/*
 * Attributes damage from card-spawned objects to a DeathCause. Known card names map to causes.
 * When the card list changes, Register walks each such card's spawn prefabs recursively and tags
 * every reachable object with a NativeEffectStamp, clearing the tag on any object reached from two
 * different causes. Kind reads the nearest tag up the hierarchy, with type-based fallbacks, and
 * Owner finds the responsible player. Harmony patches copy tags onto spawned instances and
 * bullets, open an EnvironmentalTracker context around the listed damage methods, and wrap
 * damage-over-time coroutines so each resumed step runs inside a context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolbeRel
{
    /// <summary>
    /// Cause tag for a prefab or spawned object; Unknown means untagged or cleared as ambiguous.
    /// </summary>
    internal sealed class NativeEffectStamp : MonoBehaviour
    {
        [SerializeField] internal DeathCause Cause;
    }

    internal static class NativeEffectSources
    {
        /// <summary>
        /// Instance id to the cause it was registered under, used to detect one object reached from
        /// two causes.
        /// </summary>
        private static readonly Dictionary<int, DeathCause> Registered = new Dictionary<int, DeathCause>();
        /// <summary>
        /// Ids here are never tagged again until Dispose clears the set.
        /// </summary>
        private static readonly HashSet<int> Ambiguous = new HashSet<int>();
        private static readonly List<NativeEffectStamp> Stamps = new List<NativeEffectStamp>();
        /// <summary>
        /// Starts at -1 so the first scan that finds a card list registers it, even an empty one.
        /// </summary>
        private static int cardCount = -1;
        private static float nextScan;

        internal static DeathCause CardKind(string name)
        {
            // Case and surrounding spaces are ignored and null is treated as empty, so " saw "
            // gives Saw; any unlisted name gives Unknown.
            switch ((name ?? "").Trim().ToUpperInvariant())
            {
                case "SAW": return DeathCause.Saw;
                case "TOXIC CLOUD": return DeathCause.ToxicCloud;
                case "TIMED DETONATION": return DeathCause.TimedDetonation;
                case "EXPLOSIVE BULLET": return DeathCause.ExplosiveBullet;
                case "BOMBS AWAY": return DeathCause.BombsAway;
                case "POISON": return DeathCause.Poison;
                case "PARASITE": return DeathCause.Parasite;
                case "STATIC FIELD": return DeathCause.StaticField;
                case "RADIANCE": return DeathCause.Radiance;
                case "OVERPOWER": return DeathCause.Overpower;
                case "LIFESTEALER": return DeathCause.LifeDrain;
                case "ABYSSAL COUNTDOWN": return DeathCause.DarkPower;
                case "DEMONIC PACT": return DeathCause.DemonicPact;
                case "SUPERNOVA": return DeathCause.Supernova;
                default: return DeathCause.Unknown;
            }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < nextScan)
                return;
            nextScan = Time.unscaledTime + .5f;
            CardChoice choice = CardChoice.instance;
            // Only a change in the list's length triggers a rescan, and the whole list is walked
            // again.
            if (!choice || choice.cards == null || choice.cards.Length == cardCount)
                return;
            Register(choice.cards);
            cardCount = choice.cards.Length;
        }

        internal static void Register(IEnumerable<CardInfo> cards)
        {
            foreach (CardInfo card in cards)
            {
                if (!card)
                    continue;
                DeathCause kind = CardKind(card.cardName);
                if (kind == DeathCause.Unknown)
                    continue;
                Gun gun = card.GetComponent<Gun>();
                Block block = card.GetComponent<Block>();
                CharacterStatModifiers modifiers = card.GetComponent<CharacterStatModifiers>();
                if (gun)
                    foreach (ObjectsToSpawn spawn in gun.objectsToSpawn)
                    {
                        // Each root gets a fresh visited set, so an object reached from several
                        // roots of the same card is visited again, always with the same cause.
                        StampTree(spawn.effect, kind, new HashSet<int>());
                        StampTree(spawn.AddToProjectile, kind, new HashSet<int>());
                    }
                if (block)
                    foreach (GameObject spawned in block.objectsToSpawn)
                        StampTree(spawned, kind, new HashSet<int>());
                if (modifiers)
                    StampTree(modifiers.AddObjectToPlayer, kind, new HashSet<int>());
            }
        }

        private static void StampTree(GameObject go, DeathCause cause, HashSet<int> visited)
        {
            // The visited set stops cycles within one root's walk.
            if (!go || !visited.Add(go.GetInstanceID()))
                return;
            int id = go.GetInstanceID();
            if (!Ambiguous.Contains(id))
            {
                DeathCause previous;
                // If an object was registered as Saw and a Poison card reaches it, it becomes
                // ambiguous and its tag is reset to Unknown; later visits from either cause leave
                // it that way.
                if (Registered.TryGetValue(id, out previous) && previous != cause)
                {
                    Ambiguous.Add(id);
                    Registered.Remove(id);
                    NativeEffectStamp cleared = go.GetComponent<NativeEffectStamp>();
                    if (cleared)
                        cleared.Cause = DeathCause.Unknown;
                }
                else
                {
                    // A first visit, or another visit with the same cause, registers the object
                    // and overwrites any tag copied onto it earlier.
                    Registered[id] = cause;
                    Stamp(go, cause, true);
                }
            }
            // Nested spawners and guns are walked even for ambiguous objects, so their descendants
            // can still carry the cause.
            foreach (SpawnObjects spawner in go.GetComponentsInChildren<SpawnObjects>(true))
                foreach (GameObject child in spawner.objectToSpawn)
                    StampTree(child, cause, visited);
            foreach (Gun gun in go.GetComponentsInChildren<Gun>(true))
                foreach (ObjectsToSpawn spawn in gun.objectsToSpawn)
                {
                    StampTree(spawn.effect, cause, visited);
                    StampTree(spawn.AddToProjectile, cause, visited);
                }
        }

        /// <summary>
        /// Unknown never tags anything. Without overwrite, an existing cause wins. Added tags are
        /// listed so Dispose can remove them; tags on destroyed objects leave the list as new ones join.
        /// </summary>
        internal static void Stamp(GameObject go, DeathCause cause, bool overwrite = false)
        {
            if (!go || cause == DeathCause.Unknown)
                return;
            NativeEffectStamp stamp = go.GetComponent<NativeEffectStamp>();
            if (!stamp)
            {
                stamp = go.AddComponent<NativeEffectStamp>();
                Stamps.RemoveAll(old => !old);
                Stamps.Add(stamp);
            }
            if (overwrite || stamp.Cause == DeathCause.Unknown)
                stamp.Cause = cause;
        }

        internal static DeathCause Kind(Component source)
        {
            if (!source)
                return DeathCause.Unknown;
            // Searches this object and its ancestors, so a child of a tagged object resolves to
            // that object's cause.
            NativeEffectStamp stamp = source.GetComponentInParent<NativeEffectStamp>();
            if (stamp && stamp.Cause != DeathCause.Unknown)
                return stamp.Cause;
            if (source is Saw)
                return DeathCause.Saw;
            RayHitPoison ray = source as RayHitPoison;
            // Untagged poison rays are split by their time value: 3 gives Poison, 4.5 or more
            // gives Parasite.
            if (ray)
                return ray.time < 4.5f ? DeathCause.Poison : DeathCause.Parasite;
            return DeathCause.Unknown;
        }

        /// <summary>
        /// The first match wins: the spawner of a SpawnedAttack, then a projectile's owner, then a
        /// saw's owner, then any Player among this object and its ancestors.
        /// </summary>
        internal static Player Owner(Component source)
        {
            SpawnedAttack attack = source.GetComponentInParent<SpawnedAttack>();
            if (attack && attack.spawner)
                return attack.spawner;
            ProjectileHit projectile = source.GetComponentInParent<ProjectileHit>();
            if (projectile && projectile.ownPlayer)
                return projectile.ownPlayer;
            Saw saw = source as Saw;
            if (saw && saw.owner)
                return saw.owner;
            return source.GetComponentInParent<Player>();
        }

        /// <summary>
        /// Opens a tracker context for the resolved owner and cause; callers dispose it.
        /// </summary>
        internal static EnvironmentalTracker.Context Enter(Component source) { return EnvironmentalTracker.Enter(source, Owner(source), Kind(source)); }
        /// <summary>
        /// Wraps a coroutine so each MoveNext runs inside a tracker context carrying the given
        /// source, actor and cause.
        /// </summary>
        internal static IEnumerator RetainDot(IEnumerator inner, Component source, Player actor, DeathCause kind)
        {
            try
            {
                while (true)
                {
                    object current;
                    // The context is disposed before yielding, so it never stays open while other
                    // code runs between resumptions.
                    using (EnvironmentalTracker.Enter(source, actor, kind))
                    {
                        if (!inner.MoveNext())
                            break;
                        current = inner.Current;
                    }
                    yield return current;
                }
            }
            finally
            {
                // Runs when the coroutine ends or the wrapper is disposed early, so the inner
                // coroutine is also cleaned up.
                IDisposable disposable = inner as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        internal static void Dispose()
        {
            foreach (NativeEffectStamp stamp in Stamps)
                if (stamp)
                    UnityEngine.Object.Destroy(stamp);
            Stamps.Clear();
            Registered.Clear();
            Ambiguous.Clear();
            // Reset to -1 so the next Tick registers the card list again.
            cardCount = -1;
        }
    }

    [HarmonyPatch(typeof(SpawnedAttack), "CopySpawnedAttackTo")]
    internal static class CopyNativeSource
    {
        /// <summary>
        /// Without overwrite, a cause already on the copy wins; an Unknown source kind tags
        /// nothing.
        /// </summary>
        private static void Postfix(SpawnedAttack __instance, GameObject to) { NativeEffectSources.Stamp(to, NativeEffectSources.Kind(__instance)); }
    }

    [HarmonyPatch(typeof(SpawnObjects), "ConfigureObject")]
    internal static class SpawnNativeSource
    {
        /// <summary>
        /// As a prefix, the spawned object is tagged before ConfigureObject runs on it.
        /// </summary>
        private static void Prefix(SpawnObjects __instance, GameObject go) { NativeEffectSources.Stamp(go, NativeEffectSources.Kind(__instance)); }
    }

    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class SecondaryShotSource
    {
        private static void Postfix(Gun __instance, GameObject bullet) { NativeEffectSources.Stamp(bullet, NativeEffectSources.Kind(__instance)); }
    }

    [HarmonyPatch]
    internal static class ScopeNativeDamage
    {
        /// <summary>
        /// Each damage entry point listed here runs inside a tracker context resolved from its own
        /// component.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Saw), "Update");
            yield return AccessTools.Method(typeof(DealDamageToPlayer), "Go");
            yield return AccessTools.Method(typeof(BeamAttack), "Update");
            yield return AccessTools.Method(typeof(RayHitPoison), "DoHitEffect");
        }
        private static void Prefix(Component __instance, out EnvironmentalTracker.Context __state) { __state = NativeEffectSources.Enter(__instance); }
        /// <summary>
        /// Runs even when the patched method throws, so the context always closes; returning the
        /// caught exception keeps it thrown.
        /// </summary>
        private static Exception Finalizer(EnvironmentalTracker.Context __state, Exception __exception)
        {
            if (__state != null)
                __state.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DamageOverTime), "DoDamageOverTime")]
    internal static class RetainNativeDotSource
    {
        /// <summary>
        /// DoDamageOverTime returns a coroutine, replaced here by a wrapper that reopens a context
        /// on every step. The cause comes from the open context, then a non-null hint overrides it,
        /// then the weapon's tag is tried, then DelayedDamage.
        /// </summary>
        private static void Postfix(DamageOverTime __instance, Vector2 damage, Vector2 position, Player damagingPlayer, GameObject damagingWeapon, ref IEnumerator __result)
        {
            EnvironmentalTracker.Context active = EnvironmentalTracker.Current;
            // Consume is called whether or not a context is open.
            EnvironmentalTracker.DamageHint hint = EnvironmentalTracker.Consume(__instance.GetComponent<Player>(), damagingPlayer, damage, position);
            DeathCause kind = active != null ? active.Kind : DeathCause.Unknown;
            Component source = active != null ? active.Source
                : damagingWeapon ? damagingWeapon.transform : __instance.transform;
            Player actor = damagingPlayer;
            if (hint != null)
            {
                kind = hint.Kind;
                // A negative hint actor keeps damagingPlayer.
                if (hint.Actor >= 0)
                    actor = KillfeedHud.Find(hint.Actor);
            }
            if (kind == DeathCause.Unknown && damagingWeapon)
                kind = NativeEffectSources.Kind(damagingWeapon.transform);
            // With no context, no hint and an untagged weapon, the cause falls through to
            // DelayedDamage.
            if (kind == DeathCause.Unknown)
                kind = DeathCause.DelayedDamage;
            __result = NativeEffectSources.RetainDot(__result, source, actor, kind);
        }
    }
}

/*
 * Tracks damage, healing and deaths per player by hooking HealthHandler, projectile and
 * out-of-bounds methods through Harmony, and sends each result to a shared CombatLedger. A
 * DoDamage prefix opens a DamageFrame that snapshots health and reserve and picks a cause from
 * environmental hints, recent bullet contacts, void pulses and position. The matching postfix or
 * finalizer commits the frame's loss, with losses from nested hits on the same HealthHandler
 * subtracted so they are not counted twice. Die, phoenix and revive hooks flush pending frames and
 * clear per-life state, and match-start hooks reset everything. DeathIcons draws and caches one
 * white icon texture per cause.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SolbeRel
{
    internal static class CombatTracker
    {
        /// <summary>
        /// Unity game time in seconds, widened to double so expiry windows and ledger timestamps
        /// share one type.
        /// </summary>
        internal static double Now { get { return Time.time; } }

        /// <summary>
        /// Clears every tracking table and the ledger, then registers the current players again so
        /// the new match starts with a filled-in id map.
        /// </summary>
        internal static void ResetMatch()
        {
            EnvironmentalTracker.Clear();
            Pending.Clear();
            BulletContacts.Clear();
            VoidPulses.Clear();
            RegisteredObjects.Clear();
            Ledger.ResetMatch();
            RegisterPlayers();
        }

        /// <summary>
        /// Maps each playerID to the Unity instance id of its Player object. If the same playerID
        /// now belongs to a different object, the player was replaced, so the old life's hints and
        /// ledger state are cleared before the new mapping is stored. Does nothing while
        /// PlayerManager has no instance.
        /// </summary>
        internal static void RegisterPlayers()
        {
            if (PlayerManager.instance == null) return;
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player == null) continue;
                int instanceId;
                if (RegisteredObjects.TryGetValue(player.playerID, out instanceId) && instanceId != player.GetInstanceID()) ClearLife(player.playerID);
                RegisteredObjects[player.playerID] = player.GetInstanceID();
                Ledger.RegisterPlayer(player.playerID, player.teamID);
            }
        }

        /// <summary>
        /// Re-registers players, then drops bullet contacts and void pulses whose deadline is
        /// already past. Expired ids are gathered first and removed afterwards, because a
        /// Dictionary can't be changed while it is being enumerated.
        /// </summary>
        internal static void Tick()
        {
            RegisterPlayers();
            // The shared Expired list is reused for both tables, so it has to be cleared before
            // each pass.
            Expired.Clear();
            foreach (KeyValuePair<int, BulletContactHint> entry in BulletContacts)
            {
                if (entry.Value.Until < Now) Expired.Add(entry.Key);
            }
            foreach (int id in Expired) BulletContacts.Remove(id);
            Expired.Clear();
            foreach (KeyValuePair<int, double> entry in VoidPulses)
            {
                if (entry.Value < Now) Expired.Add(entry.Key);
            }
            foreach (int id in Expired) VoidPulses.Remove(id);
        }

        /// <summary>
        /// Drops everything tied to one life: the ledger's life state and any pending bullet or
        /// void hint for that player.
        /// </summary>
        internal static void ClearLife(int playerId)
        {
            Ledger.ClearLife(playerId);
            BulletContacts.Remove(playerId);
            VoidPulses.Remove(playerId);
        }

        /// <summary>
        /// Records that a live, unblocked bullet from a known owner reached a victim. BeginDamage
        /// uses this to credit the following DoDamage as bullet damage.
        /// </summary>
        internal static void BulletContact(ProjectileHit projectile, int viewId, bool blocked)
        {
            if (blocked || projectile == null || projectile.ownPlayer == null || viewId < 0) return;
            PhotonView view = PhotonNetwork.GetPhotonView(viewId);
            Player victim = view != null ? view.GetComponent<Player>() : null;
            if (victim == null || victim.data == null || victim.data.dead) return;
            // Ultimate projectiles leave no contact hint, since their damage is classed as
            // Ultimate in BeginDamage.
            if (UltimateBridge.IsUltimateDamage(projectile.ownWeapon)) return;
            PresentationAssets.ObserveImpact(projectile);
            // One hint per victim, so a later bullet replaces the earlier one. It is valid for one
            // second: a contact at Now = 10.0 matches damage up to 11.0.
            BulletContacts[victim.playerID] = new BulletContactHint { Attacker = projectile.ownPlayer.playerID, Until = Now + 1d };
        }

        /// <summary>
        /// Reads the handler's private "data" field by reflection and opens a half-second window in
        /// which attacker-less damage to that player counts as Void.
        /// </summary>
        internal static void MarkVoid(OutOfBoundsHandler handler)
        {
            CharacterData data = AccessTools.Field(typeof(OutOfBoundsHandler), "data").GetValue(handler) as CharacterData;
            if (data != null && data.player != null) VoidPulses[data.player.playerID] = Now + 0.5;
        }

        /// <summary>
        /// Opens a frame for one DoDamage call, or returns null when the victim is absent, not
        /// playing, dead, respawning, or the damage vector is zero. A null frame later makes Commit
        /// do nothing.
        /// </summary>
        internal static DamageFrame BeginDamage(HealthHandler health, Player attacker, GameObject weapon, Vector2 damage, Vector2 position)
        {
            Player victim = health != null ? health.GetComponent<Player>() : null;
            if (victim == null || victim.data == null || !victim.data.isPlaying || victim.data.dead || health.isRespawning || damage == Vector2.zero) return null;
            RegisterPlayers();
            // An environmental hint matching this hit comes first. If there is none, a current
            // environmental context with a known kind is turned into a hint, using the context's
            // actor or else the attacker passed in (-1 when neither exists).
            EnvironmentalTracker.DamageHint hint = EnvironmentalTracker.Consume(victim, attacker, damage, position);
            EnvironmentalTracker.Context context = EnvironmentalTracker.Current;
            if (hint == null && context != null && context.Kind != DeathCause.Unknown)
            {
                hint = new EnvironmentalTracker.DamageHint { Actor = context.Actor != null ? context.Actor.playerID : attacker != null ? attacker.playerID : -1, Kind = context.Kind };
            }
            // When a hint names an actor, the attacker is replaced by whatever KillfeedHud.Find
            // returns for that id.
            if (hint != null && hint.Actor >= 0) attacker = KillfeedHud.Find(hint.Actor);
            bool ultimate = UltimateBridge.IsUltimateDamage(weapon);
            BulletContactHint contact;
            // Bullet credit needs four things: no ultimate, no hint or a Bullet hint, a resolved
            // attacker, and a live contact from that same attacker. The contact is used up so it
            // credits one hit only.
            bool isBullet = !ultimate && (hint == null || hint.Kind == DeathCause.Bullet) && attacker != null && BulletContacts.TryGetValue(victim.playerID, out contact) && contact.Attacker == attacker.playerID && contact.Until >= Now;
            if (isBullet) BulletContacts.Remove(victim.playerID);
            double voidUntil;
            bool isVoid = attacker == null && VoidPulses.TryGetValue(victim.playerID, out voidUntil) && voidUntil >= Now;
            Vector3 place = victim.transform.position;
            // With no hint and no attacker, a position beyond ±35.5 on x or ±19.95 on y also
            // counts as Void, even with no pulse recorded.
            if (hint == null && attacker == null && (Mathf.Abs(place.x) >= 35.5f || Mathf.Abs(place.y) >= 19.95f)) isVoid = true;
            // Cause priority: Ultimate, then Void, then the hint's kind, then Bullet if an
            // attacker is known, otherwise Hazard. For example, attacker null, no pulse, no hint,
            // inside bounds → Hazard.
            DeathCause cause = ultimate ? DeathCause.Ultimate : isVoid ? DeathCause.Void : hint != null ? hint.Kind : attacker != null ? DeathCause.Bullet : DeathCause.Hazard;
            DamageFrame frame = new DamageFrame
            {
                Victim = victim, Attacker = attacker, Before = victim.data.health, ReserveBefore = UltimateBridge.GetReserve(victim), Max = victim.data.maxHealth,
                IsBullet = isBullet, Ultimate = ultimate, IsVoid = isVoid, UltimateId = ultimate ? UltimateBridge.GetDamageUltimateId(weapon, attacker) : "", Cause = cause
            };
            List<DamageFrame> frames;
            // Frames are kept per HealthHandler in call order, so a DoDamage nested inside another
            // (for example via a reflect or splash) adds a second open frame for the same victim.
            if (!Pending.TryGetValue(health, out frames)) Pending[health] = frames = new List<DamageFrame>();
            frames.Add(frame);
            return frame;
        }

        /// <summary>
        /// Sends the frame's health and reserve loss to the ledger once. The Committed flag makes
        /// repeat calls from the postfix, finalizer and flushes do nothing.
        /// </summary>
        internal static void Commit(DamageFrame frame)
        {
            if (frame == null || frame.Committed || frame.Victim == null || frame.Victim.data == null) return;
            frame.Committed = true;
            CharacterData data = frame.Victim.data;
            // Loss is capped at the pool that existed before the hit, then reduced by what nested
            // frames already committed. Example: Before 100, reserve 0; a nested hit commits 30
            // (100→70), and the outer call ends at 50. Raw loss 50, capped at 100, minus ChildLoss
            // 30 gives 20.
            double total = Math.Max(0f, frame.Before) + Math.Max(0f, frame.ReserveBefore);
            double loss = Math.Max(0f, frame.Before - data.health) + Math.Max(0f, frame.ReserveBefore - UltimateBridge.GetReserve(frame.Victim));
            loss = Math.Max(0d, Math.Min(total, loss) - frame.ChildLoss);
            // Lethal means health went below zero and the handler is not in a respawn; a respawn
            // is handled by ObservePhoenix instead.
            bool lethal = data.health < 0f && !data.healthHandler.isRespawning;
            Ledger.RecordDamage(frame.Victim.playerID, frame.Attacker != null ? frame.Attacker.playerID : -1, loss, frame.Max, Now, frame.IsBullet, frame.Ultimate, frame.UltimateId, frame.IsVoid, lethal, frame.Cause);
            List<DamageFrame> frames;
            if (Pending.TryGetValue(data.healthHandler, out frames))
            {
                // Every other uncommitted frame on this handler takes on this loss as ChildLoss,
                // so it won't count the same drop again when it commits.
                foreach (DamageFrame other in frames)
                {
                    if (other != frame && !other.Committed) other.ChildLoss += loss;
                }
            }
        }

        /// <summary>
        /// Commits the frame and removes it from the pending list, dropping the list once it is
        /// empty. A second call for the same frame finds it already committed and no longer listed,
        /// so it has no further effect.
        /// </summary>
        internal static void EndDamage(HealthHandler health, DamageFrame frame)
        {
            Commit(frame);
            List<DamageFrame> frames;
            if (Pending.TryGetValue(health, out frames))
            {
                frames.Remove(frame);
                if (frames.Count == 0) Pending.Remove(health);
            }
        }

        /// <summary>
        /// Commits every open frame for the handler, newest first. Inner hits therefore push their
        /// loss into outer frames' ChildLoss before those outer frames commit. The frames stay
        /// listed until EndDamage removes them.
        /// </summary>
        internal static void FlushDamage(HealthHandler health)
        {
            List<DamageFrame> frames;
            if (!Pending.TryGetValue(health, out frames)) return;
            for (int i = frames.Count - 1; i >= 0; i--) Commit(frames[i]);
        }

        /// <summary>
        /// Commits pending damage before the death is recorded, so the killing blow is in the
        /// ledger first. Then clears the victim's hints so they can't carry over into the next
        /// life.
        /// </summary>
        internal static void OnDeath(HealthHandler health)
        {
            Player victim = health != null ? health.GetComponent<Player>() : null;
            if (victim == null || victim.data == null) return;
            FlushDamage(health);
            Ledger.RecordDeath(victim.playerID, Now, false);
            BulletContacts.Remove(victim.playerID);
            VoidPulses.Remove(victim.playerID);
        }

        /// <summary>
        /// Shared ledger that receives every damage, healing and death event. It is reset with the
        /// match.
        /// </summary>
        internal static readonly CombatLedger Ledger = new CombatLedger();
        /// <summary>
        /// Open damage frames per victim HealthHandler, between the DoDamage prefix and its postfix
        /// or finalizer.
        /// </summary>
        private static readonly Dictionary<HealthHandler, List<DamageFrame>> Pending = new Dictionary<HealthHandler, List<DamageFrame>>();
        /// <summary>
        /// Latest bullet contact per victim playerID, with the attacker id and an expiry time.
        /// </summary>
        private static readonly Dictionary<int, BulletContactHint> BulletContacts = new Dictionary<int, BulletContactHint>();
        /// <summary>
        /// Void-pulse expiry time per victim playerID.
        /// </summary>
        private static readonly Dictionary<int, double> VoidPulses = new Dictionary<int, double>();
        /// <summary>
        /// playerID to Unity instance id, used to detect a replaced Player object.
        /// </summary>
        private static readonly Dictionary<int, int> RegisteredObjects = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list reused by Tick for collecting keys to remove.
        /// </summary>
        private static readonly List<int> Expired = new List<int>();

        /// <summary>
        /// Snapshot and outcome of one DoDamage call, filled in by BeginDamage and consumed once by
        /// Commit.
        /// </summary>
        internal sealed class DamageFrame
        {
            internal Player Victim;
            internal Player Attacker;
            internal float Before;
            internal float ReserveBefore;
            internal float Max;
            /// <summary>
            /// Loss already committed by other frames on the same handler while this frame was
            /// open; it is subtracted in Commit.
            /// </summary>
            internal double ChildLoss;
            internal bool Committed;
            internal bool IsBullet;
            internal bool Ultimate;
            internal bool IsVoid;
            internal string UltimateId;
            internal DeathCause Cause;
        }

        private sealed class BulletContactHint
        {
            internal int Attacker;
            internal double Until;
        }
    }

    /// <summary>
    /// Wraps HealthHandler.DoDamage. Harmony passes the frame from the prefix to the postfix and
    /// finalizer through __state.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class ObserveDamage
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HealthHandler __instance, Vector2 damage, Vector2 position, Player damagingPlayer, GameObject damagingWeapon, out CombatTracker.DamageFrame __state)
        {
            __state = CombatTracker.BeginDamage(__instance, damagingPlayer, damagingWeapon, damage, position);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(HealthHandler __instance, CombatTracker.DamageFrame __state)
        {
            CombatTracker.EndDamage(__instance, __state);
        }

        /// <summary>
        /// Harmony runs the finalizer even when DoDamage throws, which the postfix does not cover,
        /// so the frame still gets committed and unlisted. Returning the exception unchanged lets
        /// it propagate as before.
        /// </summary>
        private static Exception Finalizer(HealthHandler __instance, CombatTracker.DamageFrame __state, Exception __exception)
        {
            CombatTracker.EndDamage(__instance, __state);
            return __exception;
        }
    }

    /// <summary>
    /// Wraps RPCA_Die. The prefix records whether the player was alive and playing before the call,
    /// and only then flushes damage and allows the postfix to record a death.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class ObserveFinalDeath
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HealthHandler __instance, out bool __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = data != null && data.isPlaying && !data.dead && !__instance.isRespawning;
            if (__state) CombatTracker.FlushDamage(__instance);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(HealthHandler __instance, bool __state)
        {
            if (!__state) return;
            CharacterData data = __instance.GetComponent<CharacterData>();
            // A death is recorded only if the call actually left the player dead.
            if (data != null && data.dead) CombatTracker.OnDeath(__instance);
        }
    }

    /// <summary>
    /// After a phoenix-style die that ends in a respawn, pending damage is committed and life state
    /// cleared, and no death is recorded.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class ObservePhoenix
    {
        private static void Postfix(HealthHandler __instance)
        {
            if (!__instance.isRespawning) return;
            CombatTracker.FlushDamage(__instance);
            Player player = __instance.GetComponent<Player>();
            if (player != null) CombatTracker.ClearLife(player.playerID);
        }
    }

    /// <summary>
    /// A revived player starts a fresh life with no leftover hints or ledger life state.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "Revive")]
    internal static class ObserveRevive
    {
        private static void Postfix(HealthHandler __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (player != null) CombatTracker.ClearLife(player.playerID);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "Heal")]
    internal static class ObserveHealing
    {
        /// <summary>
        /// Stores health before healing, or NaN when the player isn't alive and playing, so the
        /// postfix can skip those heals.
        /// </summary>
        private static void Prefix(HealthHandler __instance, out float __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = data != null && data.isPlaying && !data.dead && !__instance.isRespawning ? data.health : float.NaN;
        }

        private static void Postfix(HealthHandler __instance, float __state)
        {
            if (float.IsNaN(__state)) return;
            CharacterData data = __instance.GetComponent<CharacterData>();
            // Healing is the rise in health, floored at zero so a heal that lowers health records
            // nothing.
            if (data != null && data.player != null) CombatTracker.Ledger.RecordHealing(data.player.playerID, Math.Max(0f, data.health - __state));
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class ObserveBulletContact
    {
        /// <summary>
        /// Opens an environmental context credited to the projectile's owner with an Unknown kind
        /// for the length of the hit. BeginDamage can read it through EnvironmentalTracker.Current.
        /// The bullet contact is also recorded.
        /// </summary>
        private static void Prefix(ProjectileHit __instance, int viewID, int colliderID, bool wasBlocked, out EnvironmentalTracker.Context __state)
        {
            __state = EnvironmentalTracker.Enter(__instance, __instance.ownPlayer, DeathCause.Unknown);
            CombatTracker.BulletContact(__instance, viewID, wasBlocked);
        }

        /// <summary>
        /// The finalizer, not a postfix, disposes the context, so it is closed even when the hit
        /// throws.
        /// </summary>
        private static Exception Finalizer(EnvironmentalTracker.Context __state, Exception __exception)
        {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(OutOfBoundsHandler), "RPCA_DisplayOutOfBounds")]
    internal static class ObserveVoidPulse
    {
        private static void Prefix(OutOfBoundsHandler __instance)
        {
            CombatTracker.MarkVoid(__instance);
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
    internal static class ObserveNewMatch
    {
        /// <summary>
        /// Resets only when no game is running yet, so a StartGame call during play keeps the
        /// current tallies.
        /// </summary>
        private static void Prefix()
        {
            if (GameManager.instance == null || !GameManager.instance.isPlaying) CombatTracker.ResetMatch();
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "ResetMatch")]
    internal static class ObserveRematch
    {
        private static void Postfix()
        {
            CombatTracker.ResetMatch();
        }
    }

    [HarmonyPatch(typeof(GM_Test), "Start")]
    internal static class ObserveSandbox
    {
        /// <summary>
        /// The sandbox resets only when its game object is active.
        /// </summary>
        private static void Prefix(GM_Test __instance)
        {
            if (__instance.gameObject.activeSelf) CombatTracker.ResetMatch();
        }
    }

    [HarmonyPatch(typeof(PlayerManager), "RemovePlayers")]
    internal static class ObservePlayersRemoved
    {
        private static void Postfix()
        {
            CombatTracker.ResetMatch();
        }
    }

    /// <summary>
    /// Builds and caches procedural icon textures for death causes on a 0–1 normalised canvas.
    /// </summary>
    internal static class DeathIcons
    {
        /// <summary>
        /// Depends on enum declaration order: Hazard and every cause declared after it count as
        /// special.
        /// </summary>
        internal static bool IsSpecial(DeathCause cause) { return cause >= DeathCause.Hazard; }

        /// <summary>
        /// Approximates a circle outline with 64 line segments of π/32 each, which together cover a
        /// full 2π.
        /// </summary>
        private static void Ring(GlyphCanvas canvas, float x, float y, float radius, float width)
        {
            for (int i = 0; i < 64; i++)
            {
                float from = i * Mathf.PI / 32f;
                float to = (i + 1) * Mathf.PI / 32f;
                canvas.Line(x + Mathf.Cos(from) * radius, y + Mathf.Sin(from) * radius, x + Mathf.Cos(to) * radius, y + Mathf.Sin(to) * radius, width, Color.white);
            }
        }

        /// <summary>
        /// Sixteen triangles from the centre whose outer corners alternate between the full radius
        /// and 0.42 of it, giving an eight-pointed star.
        /// </summary>
        private static void Burst(GlyphCanvas canvas, float x, float y, float radius)
        {
            for (int i = 0; i < 16; i++)
            {
                float from = i * Mathf.PI / 8f;
                float to = (i + 1) * Mathf.PI / 8f;
                float first = i % 2 == 0 ? radius : radius * 0.42f;
                float second = i % 2 == 0 ? radius * 0.42f : radius;
                canvas.Triangle(new Vector2(x, y), new Vector2(x + Mathf.Cos(from) * first, y + Mathf.Sin(from) * first), new Vector2(x + Mathf.Cos(to) * second, y + Mathf.Sin(to) * second), Color.white, Color.white, Color.white);
            }
        }

        private static void Bomb(GlyphCanvas canvas, float x, float y, float radius)
        {
            canvas.Disc(x, y, radius, Color.white);
            canvas.Line(x + 0.02f, y + radius * 0.9f, x + 0.08f, y + radius + 0.1f, 0.045f, Color.white);
        }

        private static void Drop(GlyphCanvas canvas, float x, float y, float radius)
        {
            canvas.Disc(x, y, radius, Color.white);
            canvas.Triangle(new Vector2(x - radius * 0.95f, y), new Vector2(x, y + radius * 2.3f), new Vector2(x + radius * 0.95f, y), Color.white, Color.white, Color.white);
        }

        /// <summary>
        /// Void uses a ready-made texture from PresentationAssets and is never cached. Any other
        /// cause is drawn once on a 160-pixel canvas and then served from Cache.
        /// </summary>
        internal static Texture For(DeathCause cause)
        {
            if (cause == DeathCause.Void) return PresentationAssets.VoidIcon;
            Texture2D texture;
            if (Cache.TryGetValue(cause, out texture)) return texture;
            GlyphCanvas canvas = new GlyphCanvas(160);
            Color white = Color.white;
            if (cause == DeathCause.Saw)
            {
                Ring(canvas, 0.5f, 0.5f, 0.27f, 0.055f);
                Ring(canvas, 0.5f, 0.5f, 0.08f, 0.04f);
                // Ten teeth at π/5 spacing, each a triangle rising from the rim at 0.26 to a tip
                // at 0.43, skewed by +0.3 rad.
                for (int i = 0; i < 10; i++)
                {
                    float angle = i * Mathf.PI / 5f;
                    canvas.Triangle(new Vector2(0.5f + Mathf.Cos(angle) * 0.26f, 0.5f + Mathf.Sin(angle) * 0.26f), new Vector2(0.5f + Mathf.Cos(angle + 0.3f) * 0.43f, 0.5f + Mathf.Sin(angle + 0.3f) * 0.43f), new Vector2(0.5f + Mathf.Cos(angle + 0.5f) * 0.26f, 0.5f + Mathf.Sin(angle + 0.5f) * 0.26f), white, white, white);
                }
            }
            else if (cause == DeathCause.ToxicCloud)
            {
                canvas.Disc(0.28f, 0.47f, 0.15f, white);
                canvas.Disc(0.49f, 0.58f, 0.23f, white);
                canvas.Disc(0.73f, 0.46f, 0.16f, white);
                canvas.Line(0.28f, 0.36f, 0.75f, 0.36f, 0.12f, white);
                for (int i = 0; i < 3; i++) Drop(canvas, 0.32f + i * 0.19f, 0.17f, 0.034f);
            }
            else if (cause == DeathCause.TimedDetonation)
            {
                Ring(canvas, 0.5f, 0.45f, 0.29f, 0.065f);
                canvas.Line(0.5f, 0.45f, 0.5f, 0.64f, 0.045f, white);
                canvas.Line(0.5f, 0.45f, 0.64f, 0.38f, 0.045f, white);
                canvas.Line(0.4f, 0.83f, 0.6f, 0.83f, 0.07f, white);
                canvas.Line(0.5f, 0.74f, 0.5f, 0.83f, 0.05f, white);
                canvas.Line(0.75f, 0.71f, 0.81f, 0.77f, 0.05f, white);
            }
            else if (cause == DeathCause.ExplosiveBullet)
            {
                Burst(canvas, 0.52f, 0.48f, 0.42f);
            }
            else if (cause == DeathCause.BombsAway)
            {
                Bomb(canvas, 0.49f, 0.35f, 0.19f);
                Bomb(canvas, 0.19f, 0.65f, 0.105f);
                Bomb(canvas, 0.8f, 0.65f, 0.105f);
                Burst(canvas, 0.6f, 0.73f, 0.085f);
            }
            else if (cause == DeathCause.Poison)
            {
                canvas.Disc(0.5f, 0.57f, 0.26f, white);
                canvas.Line(0.37f, 0.35f, 0.63f, 0.35f, 0.12f, white);
                // After the disc is drawn, each pixel centre within 0.055 of two points is set
                // transparent, cutting two holes. Pixels are row-major, index row * Size + column.
                for (int row = 0; row < canvas.Size; row++)
                {
                    for (int column = 0; column < canvas.Size; column++)
                    {
                        Vector2 point = new Vector2((column + 0.5f) / canvas.Size, (row + 0.5f) / canvas.Size);
                        if (Vector2.Distance(point, new Vector2(0.4f, 0.59f)) < 0.055f || Vector2.Distance(point, new Vector2(0.6f, 0.59f)) < 0.055f) canvas.Pixels[row * canvas.Size + column] = Color.clear;
                    }
                }
                canvas.Line(0.25f, 0.15f, 0.75f, 0.28f, 0.05f, white);
                canvas.Line(0.25f, 0.28f, 0.75f, 0.15f, 0.05f, white);
            }
            else if (cause == DeathCause.Parasite)
            {
                canvas.Line(0.34f, 0.23f, 0.59f, 0.39f, 0.16f, white);
                canvas.Line(0.59f, 0.39f, 0.4f, 0.6f, 0.16f, white);
                canvas.Line(0.4f, 0.6f, 0.65f, 0.77f, 0.16f, white);
                canvas.Disc(0.65f, 0.77f, 0.12f, white);
                for (int i = 0; i < 3; i++)
                {
                    canvas.Line(0.31f, 0.3f + i * 0.19f, 0.18f, 0.33f + i * 0.19f, 0.035f, white);
                    canvas.Line(0.63f, 0.3f + i * 0.19f, 0.79f, 0.33f + i * 0.19f, 0.035f, white);
                }
            }
            else if (cause == DeathCause.StaticField)
            {
                Ring(canvas, 0.5f, 0.5f, 0.4f, 0.025f);
                canvas.Triangle(new Vector2(0.56f, 0.84f), new Vector2(0.28f, 0.45f), new Vector2(0.55f, 0.45f), white, white, white);
                canvas.Triangle(new Vector2(0.45f, 0.16f), new Vector2(0.72f, 0.55f), new Vector2(0.45f, 0.55f), white, white, white);
            }
            else if (cause == DeathCause.Radiance)
            {
                canvas.Disc(0.5f, 0.5f, 0.18f, white);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    canvas.Line(0.5f + Mathf.Cos(angle) * 0.28f, 0.5f + Mathf.Sin(angle) * 0.28f, 0.5f + Mathf.Cos(angle) * 0.43f, 0.5f + Mathf.Sin(angle) * 0.43f, 0.05f, white);
                }
            }
            else if (cause == DeathCause.Overpower)
            {
                Ring(canvas, 0.5f, 0.45f, 0.36f, 0.045f);
                canvas.Line(0.5f, 0.31f, 0.5f, 0.62f, 0.085f, white);
                canvas.Line(0.35f, 0.46f, 0.65f, 0.46f, 0.085f, white);
                canvas.Line(0.27f, 0.77f, 0.18f, 0.89f, 0.04f, white);
                canvas.Line(0.73f, 0.77f, 0.82f, 0.89f, 0.04f, white);
            }
            else if (cause == DeathCause.LifeDrain)
            {
                canvas.Triangle(new Vector2(0.18f, 0.75f), new Vector2(0.44f, 0.7f), new Vector2(0.3f, 0.25f), white, white, white);
                canvas.Triangle(new Vector2(0.56f, 0.7f), new Vector2(0.82f, 0.75f), new Vector2(0.7f, 0.25f), white, white, white);
                Drop(canvas, 0.5f, 0.19f, 0.055f);
            }
            else if (cause == DeathCause.DarkPower)
            {
                Ring(canvas, 0.5f, 0.5f, 0.38f, 0.03f);
                canvas.Line(0.5f, 0.19f, 0.5f, 0.8f, 0.055f, white);
                canvas.Line(0.27f, 0.68f, 0.27f, 0.48f, 0.05f, white);
                canvas.Line(0.73f, 0.68f, 0.73f, 0.48f, 0.05f, white);
                canvas.Line(0.27f, 0.48f, 0.73f, 0.48f, 0.055f, white);
                canvas.Line(0.5f, 0.8f, 0.38f, 0.65f, 0.05f, white);
                canvas.Line(0.5f, 0.8f, 0.62f, 0.65f, 0.05f, white);
            }
            else if (cause == DeathCause.DemonicPact)
            {
                canvas.Disc(0.5f, 0.45f, 0.24f, white);
                canvas.Triangle(new Vector2(0.26f, 0.52f), new Vector2(0.2f, 0.88f), new Vector2(0.45f, 0.65f), white, white, white);
                canvas.Triangle(new Vector2(0.74f, 0.52f), new Vector2(0.8f, 0.88f), new Vector2(0.55f, 0.65f), white, white, white);
                canvas.Line(0.36f, 0.2f, 0.64f, 0.2f, 0.045f, white);
            }
            else if (cause == DeathCause.DelayedDamage)
            {
                canvas.Line(0.25f, 0.82f, 0.75f, 0.82f, 0.06f, white);
                canvas.Line(0.25f, 0.18f, 0.75f, 0.18f, 0.06f, white);
                canvas.Line(0.3f, 0.77f, 0.7f, 0.23f, 0.04f, white);
                canvas.Line(0.7f, 0.77f, 0.3f, 0.23f, 0.04f, white);
                canvas.Triangle(new Vector2(0.33f, 0.27f), new Vector2(0.67f, 0.27f), new Vector2(0.5f, 0.48f), white, white, white);
            }
            else if (cause == DeathCause.Supernova)
            {
                Ring(canvas, 0.5f, 0.5f, 0.17f, 0.045f);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    canvas.Line(0.5f + Mathf.Cos(angle) * 0.42f, 0.5f + Mathf.Sin(angle) * 0.42f, 0.5f + Mathf.Cos(angle) * 0.25f, 0.5f + Mathf.Sin(angle) * 0.25f, 0.035f, white);
                }
                Burst(canvas, 0.5f, 0.5f, 0.09f);
            }
            else if (cause == DeathCause.Hazard)
            {
                // A 48-triangle star with points alternating between 0.43 and 0.34. Its centre
                // within 0.2 is then cleared and a small disc drawn back in, so the drawing order
                // matters.
                for (int i = 0; i < 48; i++)
                {
                    float from = i * Mathf.PI / 24f;
                    float to = (i + 1) * Mathf.PI / 24f;
                    float first = i % 2 == 0 ? 0.43f : 0.34f;
                    float second = i % 2 == 0 ? 0.34f : 0.43f;
                    canvas.Triangle(new Vector2(0.5f, 0.5f), new Vector2(0.5f + Mathf.Cos(from) * first, 0.5f + Mathf.Sin(from) * first), new Vector2(0.5f + Mathf.Cos(to) * second, 0.5f + Mathf.Sin(to) * second), white, white, white);
                }
                for (int row = 0; row < canvas.Size; row++)
                {
                    for (int column = 0; column < canvas.Size; column++)
                    {
                        if (Vector2.Distance(new Vector2((column + 0.5f) / canvas.Size, (row + 0.5f) / canvas.Size), Vector2.one * 0.5f) < 0.2f) canvas.Pixels[row * canvas.Size + column] = Color.clear;
                    }
                }
                canvas.Disc(0.5f, 0.5f, 0.07f, white);
            }
            else if (cause == DeathCause.ChainReaction)
            {
                canvas.Line(0.12f, 0.22f, 0.25f, 0.76f, 0.1f, white);
                canvas.Line(0.41f, 0.23f, 0.55f, 0.68f, 0.1f, white);
                canvas.Line(0.7f, 0.22f, 0.87f, 0.53f, 0.1f, white);
                canvas.Line(0.08f, 0.13f, 0.91f, 0.13f, 0.035f, white);
                canvas.Line(0.36f, 0.84f, 0.74f, 0.84f, 0.035f, white);
                canvas.Line(0.74f, 0.84f, 0.65f, 0.94f, 0.035f, white);
                canvas.Line(0.74f, 0.84f, 0.65f, 0.74f, 0.035f, white);
            }
            else if (cause == DeathCause.PhysicsObject)
            {
                canvas.Line(0.18f, 0.3f, 0.18f, 0.75f, 0.045f, white);
                canvas.Line(0.18f, 0.75f, 0.68f, 0.75f, 0.045f, white);
                canvas.Line(0.68f, 0.75f, 0.68f, 0.3f, 0.045f, white);
                canvas.Line(0.68f, 0.3f, 0.18f, 0.3f, 0.045f, white);
                canvas.Line(0.23f, 0.36f, 0.63f, 0.69f, 0.036f, white);
                canvas.Line(0.23f, 0.69f, 0.63f, 0.36f, 0.036f, white);
                canvas.Line(0.74f, 0.24f, 0.9f, 0.12f, 0.04f, white);
                canvas.Line(0.79f, 0.42f, 0.96f, 0.38f, 0.04f, white);
                canvas.Line(0.6f, 0.22f, 0.63f, 0.06f, 0.04f, white);
            }
            else
            {
                canvas.Line(0.2f, 0.5f, 0.7f, 0.5f, 0.12f, white);
                canvas.Disc(0.71f, 0.5f, 0.06f, white);
            }
            // The texture is named after the cause, and it is cached before returning so later
            // calls reuse it.
            texture = canvas.Texture("Zip death cause " + cause.ToString());
            Cache[cause] = texture;
            return texture;
        }

        /// <summary>
        /// Destroys every cached texture and empties the cache, so the next For call redraws. The
        /// Void icon is not in the cache and is left alone.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Texture2D texture in Cache.Values)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            Cache.Clear();
        }

        private static readonly Dictionary<DeathCause, Texture2D> Cache = new Dictionary<DeathCause, Texture2D>();
    }

    public sealed class CauseCredit
    {
        public int PlayerId;
        public int Hops;
        public DeathCause Kind;
        public double Started;
        public double Expires;
        public string Origin;
    }
}

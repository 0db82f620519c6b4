/*
 * Keeps per-player match totals and, for each victim's current life, who damaged it and by how
 * much. RecordDamage updates the totals plus that life's contributors and last impact. RecordDeath
 * then settles the life once: it names a final-blow killer, credits recent assisters with kills
 * and raises Feed with the result. A dead life ignores further damage and deaths until ClearLife
 * or ResetMatch removes it, so a new life needs ClearLife first. Teams from RegisterPlayer decide
 * who counts as an enemy.
 */
using System;
using System.Collections.Generic;

namespace SolbeRel
{
    /// <summary>Match totals only.</summary>
    public sealed class CombatStats
    {
        public int Kills, FinalBlows, SoloKills, Deaths;
        public double DamageDealt, Healing, DamageReceived;
    }

    public sealed class KillEvent
    {
        /// <summary>
        /// KillerId stays -1 when no enemy earned the kill.
        /// </summary>
        public int KillerId = -1, VictimId;
        public string UltimateId = "";
        public bool IsVoid, IsUltimate;
        public DeathCause Cause;
        public double Time;
    }

    /// <summary>Pure death-credit model, free of Unity/Photon state.</summary>
    public sealed class CombatLedger
    {
        public event Action<KillEvent> Feed;
        public event Action MatchReset;

        /// <summary>
        /// Creates an empty total on first use, so any id can be read without registering it first.
        /// </summary>
        public CombatStats Get(int playerId)
        {
            CombatStats stats;
            if (!totals.TryGetValue(playerId, out stats)) totals[playerId] = stats = new CombatStats();
            return stats;
        }
        // Players on the same team (e.g. friendly splash damage) never earn damage or kill credit from each other.
        public void RegisterPlayer(int playerId, int teamId) { teams[playerId] = teamId; Get(playerId); }
        /// <summary>
        /// Unknown ids count as enemies. Only a negative id, the same id, or two ids registered on
        /// one team fail; e.g. players on teams 0 and 1, or a never-registered player, are enemies.
        /// </summary>
        public bool IsEnemy(int first, int second)
        {
            if (first < 0 || second < 0 || first == second) return false;
            int a, b;
            return !teams.TryGetValue(first, out a) || !teams.TryGetValue(second, out b) || a != b;
        }
        public void ResetMatch()
        {
            // Also restarts the bullet hit counter, and raises MatchReset only after the data is
            // gone.
            totals.Clear(); lives.Clear(); teams.Clear(); hitOrder = 0; if (MatchReset != null) MatchReset();
        }
        /// <summary>
        /// Removing the life clears its Dead flag and contributors; without this, damage and deaths
        /// for the player's next life are ignored.
        /// </summary>
        public void ClearLife(int playerId) { lives.Remove(playerId); }

        private Life GetLife(int playerId)
        {
            Life life;
            if (!lives.TryGetValue(playerId, out life)) lives[playerId] = life = new Life();
            return life;
        }
        public void RecordHealing(int playerId, double amount)
        {
            if (FinitePositive(amount)) Get(playerId).Healing += amount;
        }

        public void RecordDamage(int victimId, int attackerId, double amount, double maxHealth, double now,
                                 bool bullet = false, bool ultimate = false, string ultimateId = "",
                                 bool isVoid = false, bool lethal = false, DeathCause cause = DeathCause.Unknown)
        {
            // Non-finite times or amounts and negative amounts are dropped before anything is
            // recorded.
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0) return;
            Life life = GetLife(victimId);
            if (life.Dead) return; // A late event must never mutate the next life.
            // Lethal influence is retained even when native DamageInfo scaled its amount to zero.
            if (amount <= 0 && !lethal) return;
            // Received damage counts every source, self and teammates included, before the enemy
            // test below.
            Get(victimId).DamageReceived += amount;
            // The inferred cause checks ultimate first, then void, then any attacker, and
            // otherwise falls back to hazard.
            if (cause == DeathCause.Unknown)
                cause = ultimate ? DeathCause.Ultimate : isVoid ? DeathCause.Void : attackerId >= 0 ? DeathCause.Bullet : DeathCause.Hazard;
            // Last is overwritten by every hit, friendly ones too, and is what RecordDeath reads
            // for the final blow.
            life.Last = new Impact { Attacker = attackerId, Ultimate = ultimate, UltimateId = ultimateId ?? "",
                                     Void = isVoid, Lethal = lethal, Cause = cause };
            if (!IsEnemy(attackerId, victimId)) return;

            Get(attackerId).DamageDealt += amount;
            Contribution credit;
            if (!life.Contributors.TryGetValue(attackerId, out credit)) life.Contributors[attackerId] = credit = new Contribution();
            // Fraction sums shares of maximum health; e.g. 30 then 25 damage against 100 gives
            // 0.55, floor(5.5) = 5, so the assist stays eligible until 5 s after the latest hit.
            if (FinitePositive(maxHealth)) credit.Fraction += amount / maxHealth;
            // A zero-amount lethal hit still creates the entry but leaves LastDamage unchanged.
            if (amount > 0) credit.LastDamage = now;
            double lifetimeFractions = Math.Floor(credit.Fraction * 10d + 1e-07);
            // Each complete tenth of maximum health keeps the assist credit eligible for one more second.
            if (lifetimeFractions >= 1) credit.EligibleUntil = now + lifetimeFractions;
            // The global counter breaks ties between bullets landing at the same time.
            if (bullet && amount > 0) { credit.LastBullet = now; credit.BulletOrder = ++hitOrder; }
        }

        /// <summary>Rounds credit to append-only contributors, including recently eligible assisters.</summary>
        public KillEvent RecordDeath(int victimId, double now, bool forceVoid = false)
        {
            // Settles each life once; a second death call returns null and changes nothing.
            Life life = GetLife(victimId);
            if (life.Dead) return null;
            life.Dead = true; Get(victimId).Deaths++;
            Impact impact = life.Last;
            // The killer comes only from a lethal last impact; a forced or void death drops it.
            int killer = impact != null && impact.Lethal && !forceVoid && !impact.Void ? impact.Attacker : -1;
            bool isVoid = forceVoid || (impact != null && (impact.Void || impact.Cause == DeathCause.Void));
            DeathCause cause = isVoid ? DeathCause.Void : impact != null && impact.Lethal ? impact.Cause : DeathCause.Hazard;
            bool isUltimate = killer >= 0 && impact != null && impact.Ultimate;
            string ultimateId = isUltimate ? impact.UltimateId : "";
            if (isVoid)
            {
                // A void death goes to the enemy whose bullet hit the victim last within the past 3s.
                long lastBulletOrder = long.MinValue;
                // Among contributors whose last bullet falls in the window, the highest
                // BulletOrder wins. Those never hit by a bullet keep LastBullet at negative
                // infinity and are skipped. Ultimate flags are then cleared because the credit
                // came from a bullet.
                foreach (KeyValuePair<int, Contribution> item in life.Contributors)
                    if (now - item.Value.LastBullet >= -1e-07 && now - item.Value.LastBullet <= 3.0000001 &&
                        item.Value.BulletOrder > lastBulletOrder) { killer = item.Key; lastBulletOrder = item.Value.BulletOrder; }
                isUltimate = false; ultimateId = "";
            }
            // A non-void hazard without own native cause retains the old helper's 3s temporal fallback.
            if (!isVoid && cause == DeathCause.Hazard && killer < 0) killer = LatestHostileHit(victimId, now, 3.0, false);
            // A valid enemy killer gets a final blow and a kill, plus a solo kill when nobody else
            // contributed to this life.
            if (IsEnemy(killer, victimId)) { Get(killer).FinalBlows++; Get(killer).Kills++; if (life.Contributors.Count == 1 && life.Contributors.ContainsKey(killer)) Get(killer).SoloKills++; }
            foreach (KeyValuePair<int, Contribution> item in life.Contributors)
                if (item.Key != killer && IsEnemy(item.Key, victimId) && item.Value.EligibleUntil + 1e-07 >= now) Get(item.Key).Kills++;
            KillEvent evt = new KillEvent
            {
                KillerId = killer, VictimId = victimId, IsVoid = isVoid, IsUltimate = isUltimate,
                UltimateId = ultimateId, Time = now, Cause = cause
            };
            // The feed is raised only after all credit has been assigned.
            if (Feed != null) Feed(evt);
            return evt;
        }
        private static bool FinitePositive(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>The enemy who most recently hit the victim within the window, or -1.</summary>
        public int LatestHostileHit(int victimId, double now, double window, bool bulletsOnly)
        {
            Life life;
            if (!lives.TryGetValue(victimId, out life)) return -1;
            int best = -1;
            double bestTime = double.NegativeInfinity;
            foreach (KeyValuePair<int, Contribution> item in life.Contributors)
            {
                double time = bulletsOnly ? item.Value.LastBullet : item.Value.LastDamage;
                if (time >= now - window && time <= now && time > bestTime && IsEnemy(item.Key, victimId)) { bestTime = time; best = item.Key; }
            }
            return best;
        }

        private readonly Dictionary<int, CombatStats> totals = new Dictionary<int, CombatStats>();
        private readonly Dictionary<int, int> teams = new Dictionary<int, int>();
        private readonly Dictionary<int, Life> lives = new Dictionary<int, Life>();
        /// <summary>
        /// Shared across all victims and rising with every bullet hit until ResetMatch.
        /// </summary>
        private long hitOrder;

        private sealed class Life
        {
            internal Impact Last;
            internal bool Dead;
            /// <summary>
            /// Keyed by attacker id; only enemies of the victim are added, and entries last for the
            /// whole life.
            /// </summary>
            internal readonly Dictionary<int, Contribution> Contributors = new Dictionary<int, Contribution>();
        }
        private sealed class Impact { internal int Attacker; internal bool Void, Ultimate, Lethal; internal string UltimateId; internal DeathCause Cause; }
        private sealed class Contribution
        {
            /// <summary>
            /// Negative infinity means never, so these fail every time window until they are set.
            /// </summary>
            internal double Fraction, LastBullet = double.NegativeInfinity, LastDamage = double.NegativeInfinity, EligibleUntil = double.NegativeInfinity;
            internal long BulletOrder;
        }
    }
}

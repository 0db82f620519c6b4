/*
 * Turns a player's held cards into a build profile: each card is scored per class, the scores are
 * summed, the highest positive total names the build, and rows of the player's current weapon,
 * health and block values are attached for display. For caches one profile per player and rebuilds
 * it through Describe, which calls ScoreCard for every card and PopulateStats once. ScoreCard
 * reads a card's Gun, CharacterStatModifiers and Block components first. It uses numbers parsed
 * from the card's printed stat rows only where a component value is effectively zero, then hands
 * the merged traits to ClassScoring. Clear empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SolbeRel
{
    /// <summary>
    /// One display row; PopulateStats fills Value with already formatted text, units included.
    /// </summary>
    internal sealed class StatLine { internal string Label, Value; internal StatLine(string label, string value) { Label = label; Value = value; } }

    /// <summary>
    /// Classification result: Kind and Name start as Unclassified (see Empty), Scores holds one
    /// summed total per entry in Classes, and Stats holds the rows from PopulateStats.
    /// </summary>
    internal sealed class BuildProfile
    {
        internal BuildClass Kind;
        internal string Name;
        internal Dictionary<BuildClass, int> Scores = new Dictionary<BuildClass, int>();
        internal List<StatLine> Stats = new List<StatLine>();
    }

    /// <summary>Classifies from card modifiers, with the printed card rows as a fallback.</summary>
    internal static class BuildClassifier
    {
        /// <summary>
        /// Per-player cache entry: Checked is the unscaled time of the last rebuild and Signature
        /// the card-list hash it was built from.
        /// </summary>
        private sealed class CachedProfile
        {
            internal float Checked;
            internal int Signature;
            internal BuildProfile Profile;
        }

        /// <summary>
        /// Keyed by the player's Unity instance ID; entries stay until Clear is called.
        /// </summary>
        private static readonly Dictionary<int, CachedProfile> Cache = new Dictionary<int, CachedProfile>();

        /// <summary>
        /// Fixed order for every score loop; it also breaks ties in Describe, where the earlier
        /// class wins.
        /// </summary>
        private static readonly BuildClass[] Classes =
        {
            BuildClass.Damage, BuildClass.Health, BuildClass.Sniper,
            BuildClass.Sustain, BuildClass.Ricochet, BuildClass.Magazine, BuildClass.Block
        };

        /// <summary>
        /// Several display names differ from the enum members, and any value not listed,
        /// Unclassified included, falls to "Unclassified".
        /// </summary>
        internal static string ClassName(BuildClass kind)
        {
            switch (kind)
            {
                case BuildClass.Damage: return "Damage";
                case BuildClass.Health: return "Health";
                case BuildClass.Sniper: return "Sharpshooter";
                case BuildClass.Sustain: return "Vampire";
                case BuildClass.Ricochet: return "Ricochet";
                case BuildClass.Magazine: return "Gunner";
                case BuildClass.Block: return "Guardian";
                default: return "Unclassified";
            }
        }

        /// <summary>
        /// Returns the cached profile unless the card list changed or more than 0.75 s of unscaled
        /// time passed since the last rebuild; the time limit lets the stat rows, which read live
        /// values, refresh even when the cards stay the same. A null player or null data gets a
        /// fresh, uncached empty profile.
        /// </summary>
        internal static BuildProfile For(Player player)
        {
            if (player == null || player.data == null) return Empty();
            // Order-sensitive hash of the card instance IDs, with null slots counted as 0, so
            // adding, removing or reordering cards normally changes it and forces a rebuild.
            int signature = 17;
            if (player.data.currentCards != null)
                foreach (CardInfo card in player.data.currentCards) signature = signature * 31 + (card != null ? card.GetInstanceID() : 0);
            CachedProfile cached;
            if (!Cache.TryGetValue(player.GetInstanceID(), out cached))
                Cache[player.GetInstanceID()] = cached = new CachedProfile();
            if (cached.Profile == null || cached.Signature != signature || Time.unscaledTime - cached.Checked > 0.75f)
            {
                cached.Profile = Describe(player);
                cached.Signature = signature;
                cached.Checked = Time.unscaledTime;
            }
            return cached.Profile;
        }

        private static BuildProfile Empty()
        {
            BuildProfile profile = new BuildProfile { Kind = BuildClass.Unclassified, Name = ClassName(BuildClass.Unclassified) };
            // Seeding every class with 0 lets Describe and callers index Scores for any class
            // without a missing-key exception.
            foreach (BuildClass kind in Classes) profile.Scores[kind] = 0;
            return profile;
        }

        private static BuildProfile Describe(Player player)
        {
            BuildProfile profile = Empty();
            if (player.data.currentCards != null)
            {
                foreach (CardInfo card in player.data.currentCards)
                {
                    if (card == null) continue;
                    Dictionary<BuildClass, int> scores = ScoreCard(card);
                    foreach (BuildClass kind in Classes) profile.Scores[kind] += scores[kind];
                }
            }
            // best starts at 0 and the comparison is strict, so the build stays Unclassified
            // unless some class totals above zero, and on a tie the class earlier in Classes wins;
            // e.g. Damage 3 and Sniper 3 give Damage.
            int best = 0;
            foreach (BuildClass kind in Classes)
            {
                int score = profile.Scores[kind];
                if (score > best) { best = score; profile.Kind = kind; }
            }

            profile.Name = ClassName(profile.Kind);
            PopulateStats(player, profile.Stats);
            return profile;
        }

        /// <summary>
        /// A null card gets all-zero scores. For example, a Gun with damage 1.3 gives a Damage
        /// trait of 0.3, which ClassScoring turns into 1 Damage point and 0 Sniper points, since
        /// 0.3 / 0.4 = 0.75.
        /// </summary>
        internal static Dictionary<BuildClass, int> ScoreCard(CardInfo card)
        {
            Dictionary<BuildClass, int> scores = new Dictionary<BuildClass, int>();
            foreach (BuildClass kind in Classes) scores[kind] = 0;
            if (card == null) return scores;

            Gun gun = card.GetComponent<Gun>();
            CharacterStatModifiers character = card.GetComponent<CharacterStatModifiers>();
            // Passing true includes inactive children, which the disabled-Block case below depends
            // on.
            Block block = card.GetComponentInChildren<Block>(true);

            // Native structured fields first.  Multipliers are normalized to additive deltas.
            float damage = gun ? gun.damage - 1f : 0f;
            float health = character ? character.health - 1f : 0f;
            float speed = gun ? gun.projectileSpeed - 1f : 0f;
            float lifesteal = character ? character.lifeSteal : 0f;
            // Dividing regen by 100 puts it on the same scale that printed regen rows get below.
            float regen = character ? character.regen / 100f : 0f;
            float reflects = gun ? gun.reflects : 0;
            float ammo = gun ? gun.ammo : 0f;
            // reloadTime is a multiplier, so 0.7 becomes +0.3; reloadTimeAdd is added seconds,
            // negated so that a shorter reload counts as positive.
            float reload = gun ? 1f - gun.reloadTime : 0f;
            float reloadSeconds = gun ? -gun.reloadTimeAdd : 0f;
            // PeltaRio' Sacrifice Block writes its special Block itself and may leave it disabled.
            // A disabled modifier is still an authored Block card, with the same capacity field on the normal card.
            bool hasBlock = block && (block.additionalBlocks != 0 || block.cdAdd != 0f || Mathf.Abs(block.cdMultiplier - 1f) > 0.0001f ||
                block.healing != 0f || block.forceToAdd != 0f || block.forceToAddUp != 0f || block.autoBlock ||
                (block.objectsToSpawn != null && block.objectsToSpawn.Count > 0));
            // Native BlockModifier names both charges and cooldowns as "BLOCKS".  The authored improved
            // cards are either more charges or lower cooldown; zero is exactly the ordinary Block Extra card.
            bool improvedBlock = block && (block.additionalBlocks > 0 || block.cdAdd < 0f || block.cdMultiplier < 0.9999f);

            // Ultimate cards are one-shot abilities, not repeatable ordinary build choices.  More importantly,
            // PeltaRio intentionally labels Sacrifice Block with AMOUNTS containing "−", which would parse
            // as a damage DEBUFF and false-classify a Block Guardian as a Damage build.  A pure Block ultimate
            // therefore contributes no continuing build-role tendency; its Block component remains authoritative.
            float damageText = 0f, healthText = 0f, speedText = 0f, lifestealText = 0f, regenText = 0f;
            float reflectsText = 0f, ammoText = 0f, reloadText = 0f, reloadSecondsText = 0f;
            if (card.cardStats != null && !IsUltimateCard(card))
            {
                foreach (CardInfoStat stat in card.cardStats)
                {
                    if (stat == null) continue;
                    // Lowercasing and turning hyphens into spaces lets "Life-Steal" match the
                    // "life steal" test.
                    string name = (stat.stat ?? "").ToLowerInvariant().Replace("-", " ");
                    // The Unicode minus becomes an ASCII hyphen so the sign tests below see it.
                    string amount = (stat.amount ?? "").Trim().Replace('−', '-');
                    float amountNumber;
                    // A row without any digits is otherwise ignored, but it still marks the card
                    // as a Block card when its name mentions a block.
                    if (!TryAmount(amount, out amountNumber)) { if (name.Contains("block")) hasBlock = true; continue; }
                    // Multiplier amounts count as percent because TryAmount has already turned
                    // "1.5x" into 50; seconds is true for any amount containing an s.
                    bool percentAmount = amount.Contains("%") || amount.IndexOf('x') >= 0 || amount.IndexOf('×') >= 0;
                    bool seconds = amount.ToLowerInvariant().Contains("s");
                    // Colors and signs describe the perspective of the printed row.
                    bool positiveRow = amount.IndexOf('+') >= 0 || amount.IndexOf('-') >= 0;
                    // Signed amounts keep their printed sign; an unsigned amount takes its
                    // direction from the row's positive flag, so "30%" on a negative row becomes
                    // -30.
                    if (amountNumber > 0f && !positiveRow && !stat.positive) amountNumber = -amountNumber;

                    if (name.Contains("block"))
                    {
                        hasBlock = true;
                        bool cooldown = name.Contains("cooldown") || name.Contains("cd");
                        // Capacity means a plain "blocks" row, a block count or charges row, or an
                        // additional/extra row that is not about damage, healing, force or
                        // duration.
                        bool increasesCapacity = name.Trim() == "blocks" || name.Contains("block count") ||
                                                 name.Contains("block charges") ||
                                                 ((name.Contains("additional") || name.Contains("extra")) &&
                                                  !name.Contains("damage") && !name.Contains("healing") && !name.Contains("force") && !name.Contains("duration"));
                        // A cooldown row is an improvement when it is signed and negative (e.g.
                        // "-1s"), or unsigned on a positive row; a capacity row is one when its
                        // count is above zero.
                        if (cooldown && (positiveRow ? amountNumber < 0f : stat.positive && amountNumber != 0f)) improvedBlock = true;
                        else if (!cooldown && increasesCapacity && amountNumber > 0f) improvedBlock = true;
                    }
                    // The chain is first-match, so a row feeds at most one trait; "lifesteal
                    // damage" counts only as lifesteal. Damage and health take only percent rows
                    // and drop flat values. Lifesteal and speed divide percents by 100 and keep
                    // plain numbers as they are. Regen always divides by 100.
                    if (name.Contains("lifesteal") || name.Contains("life steal")) lifestealText += percentAmount ? amountNumber / 100f : amountNumber;
                    else if (name.Contains("regen")) regenText += amountNumber / 100f;
                    else if (name.Contains("bullet speed") || name.Contains("projectile speed")) speedText += percentAmount ? amountNumber / 100f : amountNumber;
                    else if (name.Contains("damage") && !name.Contains("self") && !name.Contains("taken") && !name.Contains("received") && !name.Contains("incoming") && !name.Contains("block")) { if (percentAmount) damageText += amountNumber / 100f; }
                    else if ((name.Contains("health") || name == "hp") && !name.Contains("heal on")) { if (percentAmount) healthText += amountNumber / 100f; }
                    else if (name.Contains("bounce") || name.Contains("reflect")) reflectsText += amountNumber;
                    else if (name.Contains("ammo") || name.Contains("magazine")) ammoText += amountNumber;
                    else if (name.Contains("reload"))
                    {
                        bool faster = name.Contains("speed") || name.Contains("faster");
                        // On signed rows a speed row keeps its sign and a reload-time row flips
                        // it, so a "-25%" reload time becomes +25. Unsigned rows use the magnitude
                        // with the positive flag's sign. A speed row that is neither percent nor
                        // seconds adds nothing.
                        float delta = positiveRow ? (faster ? amountNumber : -amountNumber) : Mathf.Abs(amountNumber) * (stat.positive ? 1f : -1f);
                        if (percentAmount) reloadText += delta / 100f;
                        else if (seconds || !faster) reloadSecondsText += delta;
                    }
                }
            }
            // Text values fill only traits whose component value is within 0.0001 of zero, so a
            // card that has both keeps the component number and its printed row is not added on
            // top.
            if (Mathf.Abs(damage) < 0.0001f) damage = damageText;
            if (Mathf.Abs(health) < 0.0001f) health = healthText;
            if (Mathf.Abs(speed) < 0.0001f) speed = speedText;
            if (Mathf.Abs(lifesteal) < 0.0001f) lifesteal = lifestealText;
            if (Mathf.Abs(regen) < 0.0001f) regen = regenText;
            if (Mathf.Abs(reflects) < 0.0001f) reflects = reflectsText;
            if (Mathf.Abs(ammo) < 0.0001f) ammo = ammoText;
            if (Mathf.Abs(reload) < 0.0001f) reload = reloadText;
            if (Mathf.Abs(reloadSeconds) < 0.0001f) reloadSeconds = reloadSecondsText;

            // Block traits need no threshold: ClassScoring gives 3 for an improved block and 2 for
            // any other block.
            return ClassScoring.Score(new CardTraits
            {
                Damage = damage, Health = health, BulletSpeed = speed, Lifesteal = lifesteal, RegenPercent = regen,
                Bounces = reflects, Ammo = ammo, ReloadPercent = reload, ReloadSeconds = reloadSeconds,
                Block = hasBlock, ImprovedBlock = improvedBlock
            });
        }

        internal static int ThresholdPoints(float units)
        {
            return ClassScoring.Points(units);
        }

        /// <summary>
        /// Matches the first integer or decimal, optionally signed, with a dot or comma separator.
        /// </summary>
        private static readonly Regex Number = new Regex(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Parses with the invariant culture after a comma becomes a dot. Multiplier amounts become
        /// a percent change, so "1.5x" gives 50 and "×0.8" gives -20. Returns false when no digits
        /// are present.
        /// </summary>
        private static bool TryAmount(string amount, out float value)
        {
            value = 0f;
            Match match = Number.Match(amount.Replace('−', '-'));
            if (!match.Success) return false;
            if (!float.TryParse(match.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
            if (amount.IndexOf('x') >= 0 || amount.IndexOf('×') >= 0) value = (value - 1f) * 100f;
            return true;
        }

        /// <summary>
        /// Walks each component's whole base-type chain, so subclasses of either type count too;
        /// destroyed components test false and are skipped.
        /// </summary>
        private static bool IsUltimateCard(CardInfo card)
        {
            // PeltaRio is an optional dependency, so its base types are compared by name.
            MonoBehaviour[] components = card.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour component in components)
            {
                if (!component) continue;
                for (Type type = component.GetType(); type != null; type = type.BaseType)
                    if (type.FullName == "PeltaRio.UltimateCard" || type.FullName == "PeltaRio.UltimateUpgradeCard")
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the player's current in-match values, not card deltas, and adds ten rows in a
        /// fixed order; a missing gun, ammo or block shows "—".
        /// </summary>
        private static void PopulateStats(Player player, List<StatLine> lines)
        {
            CharacterData data = player.data;
            Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            CharacterStatModifiers stats = data.stats;
            GunAmmo ammo = gun ? gun.GetComponentInChildren<GunAmmo>(true) : null;

            float damage = 0f;
            float speed = 0f;
            // Damage and speed come from the first projectile's prefab only; without ProjectileHit
            // or MoveTransform the value stays 0 and the row falls back to the gun multiplier
            // marked "×".
            if (gun && gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0] != null && gun.projectiles[0].objectToSpawn)
            {
                ProjectileHit hit = gun.projectiles[0].objectToSpawn.GetComponent<ProjectileHit>();
                // For example, hit damage 55 with gun damage 1.5 and bullet multiplier 1 shows
                // 82.5.
                if (hit) damage = hit.damage * gun.damage * gun.bulletDamageMultiplier;
                MoveTransform move = gun.projectiles[0].objectToSpawn.GetComponent<MoveTransform>();
                if (move) speed = (move.localForce * gun.projectileSpeed + move.worldForce).magnitude * gun.projectielSimulatonSpeed * move.multiplier;
            }

            // damage can only become positive inside the gun branch, so gun is non-null there; a
            // percentageDamage of 0.1 appends " + 10% HP".
            lines.Add(new StatLine("BULLET DAMAGE", damage > 0 ? F(damage) + (gun.percentageDamage > 0f ? " + " + F(gun.percentageDamage * 100f) + "% HP" : "") : (gun ? F(gun.damage) + "×" : "—")));
            lines.Add(new StatLine("MAXIMUM HEALTH", F(data.maxHealth)));
            lines.Add(new StatLine("BULLET SPEED", speed > 0 ? F(speed) + " m/s" : (gun ? F(gun.projectileSpeed * gun.projectielSimulatonSpeed) + "×" : "—")));
            lines.Add(new StatLine("LIFESTEAL", stats ? F(stats.lifeSteal * 100f) + "%" : "0%"));
            float regeneration = data.healthHandler ? data.healthHandler.regeneration : 0f;
            lines.Add(new StatLine("REGENERATION", F(regeneration) + " HP/s"));
            lines.Add(new StatLine("BULLET BOUNCES", gun ? Math.Max(0, gun.reflects).ToString(System.Globalization.CultureInfo.InvariantCulture) : "0"));
            lines.Add(new StatLine("MAGAZINE", ammo ? ammo.maxAmmo.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—"));
            // For example, reload 2 s, add -0.5 s and multiplier 0.8 give 1.2 s; a negative total
            // shows 0.
            lines.Add(new StatLine("RELOAD TIME", ammo ? F(Mathf.Max(0f, (ammo.reloadTime + ammo.reloadTimeAdd) * ammo.reloadTimeMultiplier)) + "s" : "—"));
            // The base cooldown is divided by the attack speed multiplier, floored at 0.0001 to
            // avoid dividing by zero; e.g. 0.3 / 1.5 = 0.2 s.
            float fireInterval = gun ? (gun.lockGunToDefault ? gun.defaultCooldown : gun.attackSpeed) / Mathf.Max(0.0001f, gun.attackSpeedMultiplier) : 0f;
            lines.Add(new StatLine("FIRE INTERVAL", gun ? F(fireInterval) + "s" + (gun.numberOfProjectiles > 1 ? " · " + gun.numberOfProjectiles + " pellets" : "") : "—"));
            // additionalBlocks counts extra charges, so 2 displays as 3 blocks.
            lines.Add(new StatLine("BLOCK COOLDOWN", data.block ? F(Mathf.Max(0f, data.block.Cooldown())) + "s" + (data.block.additionalBlocks > 0 ? " · " + (data.block.additionalBlocks + 1) + " blocks" : "") : "—"));
        }

        /// <summary>
        /// At most two decimals, no trailing zeros and a dot separator: 1.50 gives "1.5".
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The next For call for each player rebuilds its profile.
        /// </summary>
        internal static void Clear()
        {
            Cache.Clear();
        }
    }
}
